/*
 * Binds the shared object-script writer to procedure schemas with no added behavior, keeping the
 * base stub and override rules.
 */
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DataAccess.Schema;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class DatabaseProcedureScripterScript : DatabaseObjectScripterScript<Procedure>
    {
        public DatabaseProcedureScripterScript(ProjectConfiguration configuration, Procedure procedure, string directory, string extension):
            base(configuration, procedure, directory, extension)
        {
            
        }
    }
}
