/*
 * Exports database synonyms as .sql files into a "Synonyms" folder under the component path, and
 * builds drop statements for them, by filling in the hooks of the generic object scripter. Script
 * clears the folder's .sql files, then writes one file per schema from GetSynonyms, and DropAll
 * executes one drop statement per name from GetSynonymNames.
 */
namespace BrareRio.DatabaseVersioning.Library.Export
{
    using Configuration;
    using DataAccess.Schema;
    using Utilities.Data;
    using System.Collections.Generic;
    using Utilities.Data.Schema;

    internal sealed class DatabaseSynonymScripter : DatabaseObjectScripter<Synonym>
    {
        private const string SynonymsDirectoryName = "Synonyms";

        public DatabaseSynonymScripter(ProjectConfiguration configuration)
            : base(configuration, SynonymsDirectoryName)
        {
        }

        protected override int Count
        {
            get { return Configuration.ComponentDefinition.Synonyms.Count; }
        }

        protected override IEnumerable<Synonym> GetObjectSchemas(DbContext context)
        {
            return context.GetSynonyms();
        }

        protected override IEnumerable<string> GetObjectNames(DbContext context)
        {
            return context.GetSynonymNames();
        }

        /// <summary>
        /// Each schema gets its own script object sharing this scripter's folder path and "sql"
        /// extension.
        /// </summary>
        protected override DatabaseObjectScripterScript<Synonym> CreateObjectScript(Synonym schema)
        {
            return new DatabaseSynonymScripterScript(Configuration, schema, DirectoryPath, Extension);
        }

        protected override string CreateDropObjectScript(DbContext context, string name)
        {
            return SqlScripting.DropSynonymStatement(context, name);
        }
    }
}
