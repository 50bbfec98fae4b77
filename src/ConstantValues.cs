/*
 * Tokens holding the target database and target system database name placeholders.
 */
namespace BrareRio.DatabaseVersioning.Library
{
	internal static class ConstantValues
	{
		internal static string TargetDbNameToken = "{@cb_TargetDbName}";
		
		internal static string TargetSystemDbNameToken = "{@cb_TargetSystemDbName}";
	}
}
