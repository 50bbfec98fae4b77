/*
 * Script engine for the "Database" script directory, which DatabaseCreator runs against master to
 * create the database.
 */
using BrareRio.DatabaseVersioning.Library.Configuration;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    internal sealed class DatabaseScriptsExecutionEngine : ScriptPathExecutionEngine
    {
        private const string DirectoryName = "Database";

        public DatabaseScriptsExecutionEngine(ProjectConfiguration configuration)
            : base(configuration, DirectoryName)
        {
        }
    }
}
