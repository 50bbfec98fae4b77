/*
 * Binds the script execution engine to the "Triggers" folder, adding no behaviour of its own.
 */
namespace BrareRio.DatabaseVersioning.Library.Import
{
    using Configuration;

    internal sealed class TriggerScripts : ScriptPathExecutionEngine
    {
        private const string DirectoryName = "Triggers";

        public TriggerScripts(ProjectConfiguration configuration)
            : base(configuration, DirectoryName)
        {

        }
    }
}
