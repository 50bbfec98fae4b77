/*
 * Binds the shared object-script writer to function schemas, so functions use the base stub,
 * override and name-substitution rules unchanged.
 */
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DataAccess.Schema;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class DatabaseFunctionScripterScript : DatabaseObjectScripterScript<Function>
    {
        public DatabaseFunctionScripterScript(ProjectConfiguration configuration, Function function, string directory, string extension)
            : base(configuration, function, directory, extension)
        {
        }
    }
}
