using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.Data.Schema;
using System;
using System.Collections.Generic;
using System.IO;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;
using BrareRio.Utilities.Diagnostics.Tracing;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Used to create the system tables.
    /// </summary>
    internal sealed class DatabaseTableGenerator
    {
        private readonly ProjectConfiguration Configuration;
        private List<TableObjectScript> m_TableObjectScripts;
        private const string Extension = "sql";

        /// <summary>
        /// Creates a new instance of <see cref="DatabaseTableGenerator"/>.
        /// </summary>
        /// <param name="configuration">Configuration associated with the event.</param>
        public DatabaseTableGenerator(ProjectConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Gets the path to the directory representing scripted tables.
        /// </summary>
        private string ScriptDirectory
        {
            get { return Path.Combine(Configuration.ComponentPath, "Tables"); }
        }

        /// <summary>
        /// Creates all the tables.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        public void CreateTables(DbContext context)
        {
            TraceCreatingTablesMessage();

            // create the tables in the database.
            using (new TraceContext(Configuration.Tracer))
            {
                // start by adding the tables.
                foreach (TableObjectScript scripter in TableObjectScripts)
                {
                    scripter.CreateTable(context);

                    using (new TraceContext(Configuration.Tracer))
                    {
                        // Defaults are created right after their table so that the inserted rows
                        // can rely on them.
                        scripter.CreateDefaults(context);
                    }
                }
            }

            // insert table data
            InsertData(context);

            // now add the constraints, and indexes.
            CreateConstraintsAndIndexes(context);
        }

        /// <summary>
        /// Inserts the data for all tables.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        private void InsertData(DbContext context)
        {
            DatabaseTableDataGenerator tableDataInserter = new DatabaseTableDataGenerator(Configuration, ImportMode.Install);
            tableDataInserter.Import(context);
        }

        /// <summary>
        /// Creates all the constraints and indexes for all tables.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        private void CreateConstraintsAndIndexes(DbContext context)
        {
            TraceCreatingPrimaryKeysMessage();

            // start with the primary keys so that we can repair problems with the first key in foreign keys without dropping.
            foreach (TableObjectScript scripter in TableObjectScripts)
            {
                scripter.CreatePrimaryKey(context);
            }

            TraceCreatingConstraintsAndIndexesMessage();
            using (new TraceContext(Configuration.Tracer))
            {
                foreach (TableObjectScript scripter in TableObjectScripts)
                {
                    scripter.CreateConstraintsAndIndexes(context);
                }
            }

            // Indexes and constraints are re-enabled last because import or creation may have left
            // them disabled. Foreign keys come after unique keys, since a foreign key may refer to
            // a unique key.
            context.EnableIndexes();
            context.EnableUniqueKeyConstraints();
            context.EnableForeignKeyConstraints();
            context.EnableCheckConstraints();
        }

        /// <summary>
        /// Gets the scripted tables.
        /// </summary>
        private IEnumerable<TableObjectScript> TableObjectScripts
        {
            get
            {
                // The script list is built once and cached, so the primary-key pass and the
                // constraint pass see the same set of files even if the folder changes in between.
                if (m_TableObjectScripts == null)
                {
                    m_TableObjectScripts = GetTableObjectScripts();
                }

                return m_TableObjectScripts;
            }
        }

        /// <summary>
        /// Gets all the table object scripts to be executed.
        /// </summary>
        private List<TableObjectScript> GetTableObjectScripts()
        {
            List<TableObjectScript> scripts = new List<TableObjectScript>();

            // get the files based on the extension mask.
            string mask = FileHelpers.GetPatternByExtension(Extension);

            // scripts might not be written. This would happen if all the tables have data.
            if (!Directory.Exists(ScriptDirectory))
            {
                return scripts;
            }

            // get the table create script files in the design directory.
            string[] files = Directory.GetFiles(ScriptDirectory, mask);
            Array.Sort(files, StringComparer.Ordinal);

            // create a bunch scripting helpers.
            foreach (string file in files)
            {
                TableObjectScript script = new TableObjectScript(Configuration.Tracer, file);
                scripts.Add(script);
            }

            return scripts;
        }

        /// <summary>
        /// Traces a message that represents table creation.
        /// </summary>
        private void TraceCreatingTablesMessage()
        {
            Configuration.Tracer.Message("Creating tables.");
        }

        /// <summary>
        /// Traces a message that represents primary key creation.
        /// </summary>
        private void TraceCreatingPrimaryKeysMessage()
        {
            Configuration.Tracer.Message("Adding primary keys.");
        }

        /// <summary>
        /// Traces a message that represents idnex construction.
        /// </summary>
        private void TraceCreatingConstraintsAndIndexesMessage()
        {
            Configuration.Tracer.Message("Adding constraints and indexes.");
        }
    }
}
