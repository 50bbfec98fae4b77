/*
 * Writes one database object's definition to its own script file. WriteFile traces the name and
 * skips objects whose configuration marks them excluded. For the rest it writes two header lines
 * and then a definition that is formatted and trimmed. That definition comes from a virtual stub,
 * from a configured override used verbatim, or from the schema definition with the source and
 * system database names replaced by tokens.
 */
using System.Collections.Generic;
using System.IO;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;
using BrareRio.DataAccess.Schema;
using BrareRio.Utilities.Contracts;
using DatabaseObject = BrareRio.DatabaseVersioning.Configuration.DatabaseObject;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal abstract class DatabaseObjectScripterScript<T> where T : DatabaseObjectCore
    {
        #region Constructors (1)

        protected DatabaseObjectScripterScript(ProjectConfiguration configuration, T schema, string directory, string extension)
        {
            Require.Arg("configuration", configuration).NotNull();
            Configuration = configuration;
            Schema = schema;
            Directory = directory;
            Extension = extension;
        }

        #endregion Constructors

        #region Properties (3)

        protected ProjectConfiguration Configuration
        {
            get;
            private set;
        }

        protected T Schema { get; private set; }

        private string Directory { get; set; }

        private string Extension { get; set; }

        #endregion Properties

        #region Methods (7)

        // Public Methods (1) 

        public void WriteFile(DbContext context)
        {
            TraceObjectNameMessage();

            // An excluded object returns before the file is opened, so no file is created, but its
            // name has already been traced; when no configuration exists, objectConfig is passed
            // on and handled as null.
            if (Configuration.TryGetObjectConfig(Schema.Name, Schema.Type, out DatabaseObject objectConfig) && objectConfig.ExcludeFromScript) return;

            string filePath = GetFilePath();
            // StreamWriter creates the file or overwrites an existing one.
            using (var writer = new StreamWriter(filePath))
            {
                writer.WriteLine(@"--DO NOT DELETE THIS OR THE FOLLOWING LINE --");
                writer.WriteLine(@"--" + Schema.Name);

                // The definition is chosen after the header is written, so a failure here leaves a
                // file holding only the header lines.
                string definition = GetObjectDefinitionToScript(context, objectConfig);

                // Formatting runs first and trimming last, so leading or trailing blank lines the
                // formatter adds are also removed.
                definition = SqlScripting.FormatSql(definition);
                definition = TrimUnnecessaryCharacters(definition);

                writer.Write(definition);
            }
        }

        // Private Methods (6) 

        private string GetObjectDefinitionToScript(DbContext context, DatabaseObject objectConfig)
        {
            if (objectConfig == null)
                return ReplaceDatabaseReferenceWithVariable(Schema.Definition);

            if (objectConfig.StubObject)
                return GetStubDefinition(context);

            // An overriding definition is returned without database-name substitution, so it must
            // already hold whatever tokens it needs.
            if (!string.IsNullOrEmpty(objectConfig.OverridingDefinition))
                return objectConfig.OverridingDefinition;

            return ReplaceDatabaseReferenceWithVariable(Schema.Definition);
        }

        private string ReplaceDatabaseReferenceWithVariable(string definition)
        {
            if (definition == null) throw new System.ArgumentNullException("definition");

            string generatingDatabase = Configuration.DataSourceConnector.SourceConnection.ConnectionString.Database;
            string systemDatabase = Configuration.SystemConnection.Database;

            // The system database gets its own token only when its name differs from the source
            // database ignoring case; otherwise one entry covers both, which also keeps Add from
            // meeting a duplicate key.
            var databases = new Dictionary<string, string> { { generatingDatabase, ConstantValues.TargetDbNameToken } };
            if (!generatingDatabase.Equals(systemDatabase, System.StringComparison.InvariantCultureIgnoreCase))
                databases.Add(systemDatabase, ConstantValues.TargetSystemDbNameToken);

            definition = Utilities.Text.DefinitionSubstitute.SubstituteDatabaseNames(definition, databases);
            return definition;
        }

        /// <summary>
        /// Default stub is the unchanged schema definition, without database-name substitution.
        /// </summary>
        protected virtual string GetStubDefinition(DbContext context)
        {
            return Schema.Definition;
        }

        private string GetFilePath()
        {
            bool changed = false;
            // GetValidFilePath reports through changed when the file name differs from the object
            // name, and only that case is traced.
            string path = FileHelpers.GetValidFilePath(Schema.Name, Directory, Extension, out changed);
            if (changed)
            {
                string message = Schema.Name + " saved as " + Path.GetFileName(path);
                Configuration.Tracer.Message(message);
            }

            return path;
        }

        /// <summary>
        /// Only carriage returns, line feeds and spaces are trimmed, not tabs: "\r\n  CREATE
        /// ...\r\n" becomes "CREATE ...".
        /// </summary>
        private static string TrimUnnecessaryCharacters(string definition)
        {
            char[] charactersToTrim = { '\r', '\n', ' ' };
            definition = definition.TrimStart(charactersToTrim);
            definition = definition.TrimEnd(charactersToTrim);
            return definition;
        }

        private void TraceObjectNameMessage()
        {
            Configuration.Tracer.Message(Schema.Name);
        }

        #endregion Methods
    }
}
