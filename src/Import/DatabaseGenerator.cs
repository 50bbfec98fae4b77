/*
 * Drives the main database operations defined by a project configuration. A full generation
 * prepares the database, then runs pre-install scripts, tables, triggers, objects and post-install
 * scripts inside one transaction. An update verifies state, then runs deltas and objects.
 * Component install, upgrade and uninstall go through DatabaseTableDataGenerator. Every operation
 * that changes an existing database first calls AssertDatabaseState, which tries to re-enable
 * indexes, constraints and triggers and throws DatabaseStateException when that fails. Each public
 * operation opens its own context, and the pre- and post-install steps run on whatever context is
 * passed to them.
 */
namespace BrareRio.DatabaseVersioning.Library.Import
{
    using BrareRio.DatabaseVersioning.Configuration;
    using BrareRio.DatabaseVersioning.Library.Configuration;
    using BrareRio.DatabaseVersioning.Library.Utilities.Data;
    using BrareRio.Utilities.Contracts;
    using BrareRio.Utilities.Diagnostics.Tracing;
    using System;
    using System.Collections.Generic;

    internal sealed class DatabaseGenerator
    {
        public DatabaseGenerator(ProjectConfiguration configuration)
        {
            Require.Arg("configuration", configuration).NotNull();

            this.Configuration = configuration;
        }

        private ProjectConfiguration Configuration { get; set; }

        public void GenerateDatabase()
        {
            // The database is created or dropped through master connections before the context to
            // the target database is opened, and outside its transaction.
            PrepareDatabase();

            using (DbContext context = this.Configuration.CreateDbContext())
            {
                // Every step below shares this transaction. If any step throws, CommitTransaction
                // is not reached.
                context.BeginTransaction();
                ExecutePreInstallScripts(context);
                // Generation builds tables here. UpdateDatabase runs delta scripts in this place
                // instead and skips triggers.
                GenerateTables(context);
                GenerateTriggers(context);
                GenerateObjects(context);
                ExecutePostInstallScripts(context);
                context.CommitTransaction();
            }
        }

        private void PrepareDatabase()
        {
            TracePreparingDatabaseMessage();

            var creator = new DatabaseCreator(this.Configuration);
            // DatabaseCreator's trace messages are emitted inside a TraceContext scope on the same
            // tracer, under the "Preparing database" message.
            using (new TraceContext(this.Configuration.Tracer))
            {
                creator.Create();
            }
        }

        public void UpdateDatabase()
        {
            // Update never creates the database. It only checks and re-enables the state of the
            // existing one before changing it.
            AssertDatabaseState();

            using (DbContext context = this.Configuration.CreateDbContext())
            {
                context.BeginTransaction();
                ExecutePreInstallScripts(context);
                ExecuteDeltas(context);
                GenerateObjects(context);
                ExecutePostInstallScripts(context);
                context.CommitTransaction();
            }
        }

        public void GenerateComponentDelta()
        {
            var generator = new DatabaseTableDataGenerator(this.Configuration, ImportMode.Upgrade);

            // Delta generation reads from the source connection rather than the target, and opens
            // no transaction.
            using (DbContext context = this.Configuration.CreateDbContextForSource())
            {
                generator.GenerateDelta(context);
            }
        }

        public void InstallComponent()
        {
            RunOperationOnComponent(ImportMode.Install);
        }

        public void UpgradeComponent()
        {
            RunOperationOnComponent(ImportMode.Upgrade);
        }

        public void UninstallComponent()
        {
            RunOperationOnComponent(ImportMode.Uninstall);
        }

        public void DropDatabase()
        {
            var creator = new DatabaseCreator(this.Configuration);

            using (new TraceContext(this.Configuration.Tracer))
            {
                creator.DropDatabase();
            }
        }

        public void ConvertXMLToJSON()
        {
            var generator = new DatabaseTableDataGenerator(this.Configuration, ImportMode.Convert);

            generator.Convert();
        }

        private void RunOperationOnComponent(ImportMode mode)
        {
            AssertDatabaseState();

            using (DbContext context = this.Configuration.CreateDbContext())
            {
                // The finally block logs every executed SQL event at debug level before the
                // context is disposed, whether the import committed or threw.
                try
                {
                    context.BeginTransaction();
                    ExecutePreInstallScripts(context);
                    var generator = new DatabaseTableDataGenerator(this.Configuration, mode);
                    generator.Import(context);
                    ExecutePostInstallScripts(context);
                    context.CommitTransaction();
                }
                finally
                {
                    if (context != null)
                    {
                        this.Configuration.Tracer.Debug("All Sql Executed :: ");
                        foreach (var item in context.ExecutedEvents)
                        {
                            this.Configuration.Tracer.Debug(item);
                        }
                    }
                }
            }
        }

        private void ExecuteDeltas(DbContext context)
        {
            var deltas = new DeltaScripts(this.Configuration);
            // A missing script directory means there is nothing to run, not an error.
            if (deltas.ScriptDirectoryExists)
            {
                deltas.Build(context);
            }
        }

        private void GenerateObjects(DbContext context)
        {
            var generator = new ObjectGenerationManager(this.Configuration);
            generator.GenerateObjects(context);
        }

        private void GenerateTriggers(DbContext context)
        {
            var triggerProcessor = new TriggerScripts(this.Configuration);

            if (triggerProcessor.ScriptDirectoryExists)
            {
                triggerProcessor.Build(context);
            }
        }

        private void GenerateTables(DbContext context)
        {
            var generator = new DatabaseTableGenerator(this.Configuration);
            generator.CreateTables(context);
        }

        public void ExecutePreInstallScripts(DbContext context)
        {
            Require.Arg("context", context).NotNull();

            // The same steps run for every operation; only the trace wording changes, to
            // "uninstall" when Operation is Uninstall.
            IEnumerable<InstallStep> scripts = this.Configuration.GetPreInstallSteps();

            TraceExecutingPreInstallScriptsMessage(this.Configuration.Operation);
            using (new TraceContext(this.Configuration.Tracer))
            {
                ExecuteSteps(context, scripts);
            }
        }

        public void ExecutePostInstallScripts(DbContext context)
        {
            Require.Arg("context", context).NotNull();

            IEnumerable<InstallStep> scripts = this.Configuration.GetPostInstallSteps();

            TraceExecutingPostInstallScriptsMessage(this.Configuration.Operation);
            using (new TraceContext(this.Configuration.Tracer))
            {
                ExecuteSteps(context, scripts);
            }
        }

        private void ExecuteSteps(DbContext context, IEnumerable<InstallStep> steps)
        {
            Require.Arg("context", context).NotNull();

            // A null sequence throws ArgumentNullException, while an empty one runs nothing.
            if (steps == null)
            {
                throw new ArgumentNullException("steps");
            }

            foreach (InstallStep step in steps)
            {
                TraceExecutingScriptMessage(step);
                // Each step's active SQL has its placeholders resolved from the component settings
                // and the connection resolver. It then runs on its own, in sequence order, and a
                // failing step throws and stops the remaining steps.
                string sql = step.GetActiveDefinition();

                sql = ProjectConfigQueries.ResolveSqlScript(
                    sql, 
                    this.Configuration.ComponentDefinition.Settings, 
                    this.Configuration.ConnectionResolver
                );

                context.Execute(sql);
            }
        }

        private void AssertDatabaseState()
        {
            var stateVerifier = new DatabaseStateVerifier(this.Configuration);

            // Verify attempts all three kinds of object before answering, so its warnings and
            // errors are traced before this exception is thrown.
            if (stateVerifier.Verify())
            {
                return;
            }
            else
            {
                throw new DatabaseStateException(
                    "Unable to enable all constraints and indexes. These will need to be corrected manually before trying again."
                );
            }
        }

        private void TracePreparingDatabaseMessage()
        {
            const string Message = "Preparing database.";

            this.Configuration.Tracer.Message(Message);
        }

        private void TraceExecutingPreInstallScriptsMessage(ProjectOperation operation)
        {
            string message =
                operation == ProjectOperation.Uninstall ?
                "Executing pre-uninstall scripts." :
                "Executing pre-install scripts.";

            this.Configuration.Tracer.Message(message);
        }

        private void TraceExecutingPostInstallScriptsMessage(ProjectOperation operation)
        {
            string message =
                operation == ProjectOperation.Uninstall ?
                "Executing post-uninstall scripts." :
                "Executing post-install scripts.";

            this.Configuration.Tracer.Message(message);
        }

        private void TraceExecutingScriptMessage(InstallStep step)
        {
            this.Configuration.Tracer.Message(step.Name);
        }
    }
}
