/*
 * Exports database functions as .sql files into a "Functions" folder under the component path, and
 * builds drop statements for them, by filling in the hooks of the generic object scripter. Script
 * writes one file per schema from GetObjectSchemas through a DatabaseFunctionScripterScript, while
 * DropAll joins one CreateDropObjectScript result per name from GetObjectNames.
 */
namespace BrareRio.DatabaseVersioning.Library.Export
{
    using Configuration;
    using DataAccess.Schema;
    using Utilities.Data;
    using System.Collections.Generic;
    using Utilities.Data.Schema;

    internal sealed class DatabaseFunctionScripter : DatabaseObjectScripter<Function>
    {
        private const string FunctionDirectoryName = "Functions";

        public DatabaseFunctionScripter(ProjectConfiguration configuration)
            : base(configuration, FunctionDirectoryName)
        {
        }

        /// <summary>
        /// This only gates the export: with zero configured functions, Script returns before the
        /// folder is cleared or a context is opened.
        /// </summary>
        protected override int Count
        {
            get { return Configuration.ComponentDefinition.Functions.Count; }
        }

        protected override IEnumerable<Function> GetObjectSchemas(DbContext context)
        {
            return context.GetFunctions();
        }

        protected override IEnumerable<string> GetObjectNames(DbContext context)
        {
            return context.GetFunctionNames();
        }

        protected override DatabaseObjectScripterScript<Function> CreateObjectScript(Function schema)
        {
            return new DatabaseFunctionScripterScript(Configuration, schema, DirectoryPath, Extension);
        }

        protected override string CreateDropObjectScript(DbContext context, string name)
        {
            return SqlScripting.DropFunctionStatement(context, name);
        }
    }
}
