/*
 * Runs SQL through a DbContext's data service as a table, a reader or a non-query. Each statement
 * is logged in the context before it runs.
 */
using System.Data;
using BrareRio.DataAccess;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Data
{
	internal static class DbContextExtensions
	{
		public static DataTable Query(this DbContext context, string sql)
		{
			context.LogSqlEvent(sql);
			return context.DataService.GetDataTable(sql);
		}
		public static IDataReader Read(this DbContext context, string sql)
		{
			context.LogSqlEvent(sql);
			// The caller owns the returned reader and must dispose it.
			return context.DataService.GetDataReader(sql, CommandBehavior.Default);
		}

		public static int Execute(this DbContext context, string sql)
		{
			context.LogSqlEvent(sql);
			return context.DataService.ExecuteNonQuery(sql);
		}

	}
}
