namespace BrareRio.DatabaseVersioning.Library.Export
{
    using Configuration;
    using DataAccess.Schema;
    using Utilities.Data;
    using BrareRio.Utilities.Diagnostics.Tracing;
    using BrareRio.Utilities.Text.DynamicSubstitution;
    using Utilities.IO;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Utilities.Data.Schema;

    /// <summary>
    /// Base for writers that export one kind of database object into a subdirectory of the
    /// component path.
    /// </summary>
    internal abstract class DatabaseObjectScripter
    {
        /// <summary>
        /// Holds the project configuration reference.
        /// </summary>
        protected readonly ProjectConfiguration Configuration;

        /// <summary>
        /// Holds the directory name.
        /// </summary>
        protected readonly string DirectoryName;

        /// <summary>
        /// Holds the extension to render for the generated SQL text files.
        /// </summary>
        protected const string Extension = "sql";

        /// <summary>
        /// Scripts the objects to their file system representation.
        /// </summary>
        public abstract void Script();

        /// <summary>
        /// Constructs a new instance of <see cref="DatabaseObjectScripter"/>.
        /// </summary>
        protected DatabaseObjectScripter(ProjectConfiguration configuration, string directoryName)
        {
            Configuration = configuration;
            DirectoryName = directoryName;
        }

        /// <summary>
        /// Gets the path to render the SQL text definitions.
        /// </summary>
        public string DirectoryPath
        {
            get { return Path.Combine(Configuration.ComponentPath, DirectoryName); }
        }

        /// <summary>
        /// For this object, clears the files from their existing file system locations.
        /// </summary>
        protected void ClearPath()
        {
            DirectoryHelpers.CreateIfNotExists(DirectoryPath);

            // Can only clear one type for this Scripter, so create a pattern for the extension to remove.
            string pattern = FileHelpers.GetPatternByExtension(Extension);
            DirectoryHelpers.DeleteFiles(DirectoryPath, pattern);
        }
    }

    /// <summary>
    /// Writes each object of type T to its own file, and can drop all objects of that type.
    /// </summary>
    internal abstract class DatabaseObjectScripter<T> : DatabaseObjectScripter where T: DatabaseObjectCore
    {
        /// <summary>
        /// Gets the count of configured objects to export.
        /// </summary>
        protected abstract int Count { get; }

        /// <summary>
        /// Retrieves a collection of database objects.
        /// </summary>
        protected abstract IEnumerable<T> GetObjectSchemas(DbContext context);

        /// <summary>
        /// Retrieves a collection of database object names.
        /// </summary>
        protected abstract IEnumerable<string> GetObjectNames(DbContext context);

        /// <summary>
        /// Allows implementers to create the object definition script for writing to a text file.
        /// </summary>
        protected abstract DatabaseObjectScripterScript<T> CreateObjectScript(T schema);

        protected abstract string CreateDropObjectScript(DbContext context, string name);

        /// <summary>
        /// Constructs a new instance of <see cref="DatabaseObjectScripter{T}"/>.
        /// </summary>
        protected DatabaseObjectScripter(ProjectConfiguration configuration, string directoryName)
            : base(configuration, directoryName)
        {

        }

        /// <summary>
        /// Renders the component definition to a script file.
        /// </summary>
        public override void Script()
        {
            // If nothing of this type is configured, nothing is written and the existing files are
            // not cleared.
            if(Count == 0)
            {
                // Skip quietly
                return;
            }

            ClearPath();

            using (var context = Configuration.CreateDbContext())
            {
                TraceWritingObjectsMessage();

                // Get the collection of database objects definitions
                IEnumerable<T> objects = GetObjectSchemas(context);

                using (new TraceContext(Configuration.Tracer))
                {
                    foreach (var schema in objects)
                    {
                        DatabaseObjectScripterScript<T> scripter = CreateObjectScript(schema);
                        scripter.WriteFile(context);
                    }
                }
            }
        }

        /// <summary>
        /// All drop statements are sent as one batch. If there are no objects the script is empty
        /// and nothing is run.
        /// </summary>
        public void DropAll(DbContext context)
        {
            string script = ScriptDropAll(context);

            if (script.Length == 0)
            {
                // Skip quietly
                return;
            }

            // Execute the SQL code on the database
            context.Execute(script);
        }

        protected virtual string ScriptDropAll(DbContext context)
        {
            // Gets the names of the objects
            IEnumerable<string> names = GetObjectNames(context);

            // For each name, create a script to drop the object
            var builder = new StringBuilder();

            foreach (var name in names)
            {
                string drop = CreateDropObjectScript(context, name);
                builder.AppendLine(drop);
            }

            return builder.ToString();
        }

        private void TraceWritingObjectsMessage()
        {
            "Writing #ObjectType#."

            .Into()

            .Value("ObjectType", DirectoryName.ToLowerInvariant())

            .Emit(Configuration.Tracer.Message);
        }
    }
}
