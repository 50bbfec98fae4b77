/*
 * Makes sure the target database exists and is ready to be built. Create checks for the database
 * through a connection to master. It keeps an existing database that has no user tables. It drops
 * a non-empty one only when the target connection allows deletion, otherwise it throws. Otherwise
 * it creates the database by running the "Database" scripts against master. Each database call
 * opens and disposes its own context, so the configuration is the only state shared between steps.
 */
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using System.Data.SqlClient;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    using BrareRio.DataAccess.QueryModel;
    using BrareRio.Utilities.Text.DynamicSubstitution;

    internal sealed class DatabaseCreator
    {
        public DatabaseCreator(ProjectConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        private ProjectConfiguration Configuration { get; set; }

        /// <summary>
        /// The name comes from the target connection, while the existence check and the drop run on
        /// the master connection.
        /// </summary>
        private string DatabaseName
        {
            get { return this.Configuration.ConnectionToUse.Database; }
        }

        public void Create()
        {
            // Existence is checked first because DatabaseIsEmpty connects to the database itself.
            if (DatabaseExists())
            {
                TraceDatabaseAlreadyExistsMessage();
                if (DatabaseIsEmpty())
                {
                    TraceUsingEmptyDatabaseMessage();
                    return;
                }
                else
                {
                    TraceDroppingNonEmptyDatabaseMessage();
                    // Throws DatabaseStateException before anything is dropped, so a non-empty
                    // database is left as it is when deletion is not allowed.
                    AssertDatabaseDroppable();
                    DropDatabase();
                }
            }

            CreateDatabase();
        }

        internal void DropDatabase()
        {
            // Clearing the pools closes idle pooled connections, which would otherwise keep
            // sessions open on the database that is about to be dropped.
            SqlConnection.ClearAllPools();

            string sql = SqlScripting.ConditionalDropDatabase(DatabaseName);

            // The drop runs on master because a database cannot be dropped from a connection that
            // is using it.
            using (DbContext context = this.Configuration.CreateDbContextForMaster())
            {
                context.Execute(sql);
            }
        }

        private void CreateDatabase()
        {
            TraceCreatingDatabaseMessage();

            var databaseScripts = new DatabaseScriptsExecutionEngine(this.Configuration);
            using (DbContext context = this.Configuration.CreateDbContextForMaster())
            {
                databaseScripts.Build(context);
            }
        }

        private bool DatabaseExists()
        {
            using (DbContext context = this.Configuration.CreateDbContextForMaster())
            {
                var statement = new SelectStatement(context.TransactionSchema.DataSourceVersion);
                // Doubling single quotes escapes the name for the string literal inside DB_ID, so
                // a'b becomes 'a''b'. A null name becomes the empty string.
                string database = (this.DatabaseName ?? string.Empty).Replace("'", "''");

                // DB_ID returns NULL when no database has that name, and COALESCE turns it into 0,
                // so the scalar is always an int.
                statement.SelectClause.AddParam(
                    "COALESCE(DB_ID('" + database + "'), 0)", "DatabaseID"
                );

                int id = context.Query(statement.ToString()).AsScalar<int>();

                return id != 0;
            }
        }

        private bool DatabaseIsEmpty()
        {
            // This uses the target database connection, not master, so [sys].[tables] lists that
            // database's tables. is_ms_shipped = 0 leaves out system-shipped tables, so a database
            // holding only those counts as empty.
            using (DbContext context = this.Configuration.CreateDbContext())
            {
                int tableCount = context.Query("\r\n" +
                    "                SELECT COUNT(*)\r\n" +
                    "                FROM [sys].[tables]\r\n" +
                    "                WHERE is_ms_shipped = 0\r\n" +
                    "            ").AsScalar<int>();

                return tableCount == 0;
            }
        }

        private void AssertDatabaseDroppable()
        {
            // DeleteIfExists on the target connection is the only setting that allows a non-empty
            // database to be dropped.
            if (this.Configuration.DataSourceConnector.TargetConnection.DeleteIfExists)
            {
                return;
            }
            else
            {
                throw new DatabaseStateException(
                    "Database is not empty and deleteIfExists is false in custom settings."
                );
            }
        }

        private void TraceDatabaseAlreadyExistsMessage()
        {
            Embed.Into("Database named '#DatabaseName#' already exists.")
            .Value("DatabaseName", DatabaseName)
            .Emit(this.Configuration.Tracer.Message);
        }

        private void TraceUsingEmptyDatabaseMessage()
        {
            const string Message = "Database is empty. Existing database will be used.";

            this.Configuration.Tracer.Message(Message);
        }

        private void TraceDroppingNonEmptyDatabaseMessage()
        {
            const string Message = "Database is not empty. Existing database will be dropped.";

            this.Configuration.Tracer.Message(Message);
        }

        private void TraceCreatingDatabaseMessage()
        {
            Embed.Into("Creating database '#DatabaseName#'.")
            .Value("DatabaseName", DatabaseName)
            .Emit(this.Configuration.Tracer.Message);
        }
    }
}
