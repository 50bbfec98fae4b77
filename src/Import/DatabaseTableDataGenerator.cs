using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.DataSerialization;
using BrareRio.DatabaseVersioning.Library.Export;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.Data.Schema;
using BrareRio.DataAccess.Schema;
using Index = BrareRio.DataAccess.Schema.Index;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Text.DynamicSubstitution;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Utility class for generating and installing table data.
    /// </summary>
    internal class DatabaseTableDataGenerator
    {
        /// <summary>
        /// Creates a new instance of <see cref="DatabaseTableDataGenerator"/>.
        /// </summary>
        /// <param name="configuration">Configuration associated with the script executor.</param>
        /// <param name="importMode">Tells us the state of the installation.</param>
        public DatabaseTableDataGenerator(ProjectConfiguration configuration, ImportMode importMode)
        {
            Configuration = configuration;
            Mode = importMode;
        }

        /// <summary>
        /// Gets configuration associated with the script executor.
        /// </summary>
        private ProjectConfiguration Configuration
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the directory used to persist table data.
        /// </summary>
        private string DataDirectory
        {
            get { return TableDataPersistor.GetDataDirectory(Configuration); }
        }

        /// <summary>
        /// Gets the value that tells us what to look for during installation
        /// </summary>
        private ImportMode Mode
        {
            get;
            set;
        }

        /// <summary>
        /// Generates the table data delta along with all required scaffolding statement, and writes thems to a text file.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        internal void GenerateDelta(DbContext context)
        {
            TableDataDeltaScript script = new TableDataDeltaScript();
            IEnumerable<TableDataSerializer> tableDatas = GetTableData();
            foreach (TableDataSerializer tableData in tableDatas)
            {
                GenerateDelta(context, script, tableData);
            }

            // we really don't want to write a file unless we actually made changes to the database.
            if (script.HasUnexecutedContent())
            {
                WriteDelta(script);
            }
        }

        /// <summary>
        /// Generates the table data delta along with all required scaffolding statement.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        /// <param name="script">Encapsulates the statements to be executed and also managers the results of an executed script.</param>
        /// <param name="tableData">The current table data being operated on.</param>
        private void GenerateDelta(DbContext context, TableDataDeltaScript script, TableDataSerializer tableData)
        {
            TableConfig tableConfig = Configuration.GetTableConfig(tableData.TableName, true);

            // load the table at it stands right now in the database.
            TableDataExporter exporter = new TableDataExporter(tableConfig);
            exporter.LoadFrom(context);

            // create a delta generator that will update the data so it looks like the incoming data.
            TableDataDeltaGenerator generator = new TableDataDeltaGenerator(Configuration.Tracer, context, tableData);

            // do the deed.
            TableDataImporterStats stats = generator.Generate(script, new TableDataSerializer(exporter.DataHolder.Properties, exporter.DataHolder.GetDefaultRecordSet(), false));

            // we really don't want to save directives if we have nothing to do - scripts should be as cleaned as possible.
            if (stats.Any())
            {
                // give the table what it needs to handle the incoming data.
                AppendInitializationStatements(context, script, tableData.TableName);

                // let interested parties know how this table went.
                TraceTableStatsMessage(tableData.TableName, stats);

                // restore the table back to it's normal state.
                AppendFinalizationStatements(context, script, tableData.TableName);
            }
        }

        /// <summary>
        /// This method will give your table what it needs to handle incoming data.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        /// <param name="script">Encapsulates the statements to be executed and also managers the results of an executed script.</param>
        /// <param name="table">The current table being processed.</param>
        private static void AppendInitializationStatements(DbContext context, TableDataDeltaScript script, string table)
        {
            string disableTableConstraints = SqlScripting.DisableTableConstraints(table);
            script.InitializationStatements.Add(disableTableConstraints);

            string disableTableTriggers = SqlScripting.DisableTableTriggers(table);
            script.InitializationStatements.Add(disableTableTriggers);

            // Index names are read from the live database when the script is built, so indexes
            // added later are not covered by this script.
            IEnumerable<Index> indexes = context.GetIndexNamesByTable(table);
            foreach (Index item in indexes)
            {
                string disableTableIndex = SqlScripting.DisableTableIndex(table, item.Name);
                script.InitializationStatements.Add(disableTableIndex);
            }
        }

        /// <summary>
        /// This method reverses the changes made at the end of <see cref="AppendInitializationStatements"/> to make your table secured once again.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        /// <param name="script">Encapsulates the statements to be executed and also managers the results of an executed script.</param>
        /// <param name="table">The current table being processed.</param>
        private static void AppendFinalizationStatements(DbContext context, TableDataDeltaScript script, string table)
        {
            // This must stay in step with AppendInitializationStatements: each constraint, trigger
            // and index disabled there is enabled here by the same name.
            string enableTableConstraints = SqlScripting.EnableTableConstraints(table);
            script.FinalizationStatements.Add(enableTableConstraints);

            string enableTableTriggers = SqlScripting.EnableTableTriggers(table);
            script.FinalizationStatements.Add(enableTableTriggers);

            IEnumerable<Index> indexes = context.GetIndexNamesByTable(table);
            foreach (Index item in indexes)
            {
                string enableTableIndex = SqlScripting.EnableTableIndex(table, item.Name);
                script.FinalizationStatements.Add(enableTableIndex);
            }
        }

        /// <summary>
        /// If something happens, we're going to write the script to a place where one can get at it and execute it at their own risk. If 
        /// this doesn't all blow up, the caller should just delete it manually. 
        /// </summary>
        /// <param name="script">The script to be written.</param>
        private void WriteDelta(TableDataDeltaScript script)
        {
            string fileName = Path.Combine(DataDirectory, "delta.sql");
            string data = script.ToString();
            // The file is overwritten on every run, so only the latest delta is kept.
            File.WriteAllText(fileName, data);
        }

        /// <summary>
        /// Imports table data.
        /// </summary>
        /// <param name="context">Provides data access to the database.</param>
        public void Import(DbContext context)
        {
            // The importers are materialised once so Prepare, Import and Cleanup all act on the
            // same instances. Re-enumerating the query would build new importers each time.
            IList<TableDataImporter> importers = GetTableDataImporters(context).ToList();

            TracePreparingForTableDataImportMessage();
            Prepare(importers);

            TraceImportingTableDataMessage();
            Import(importers);

            TraceFinalizingTableDataImportMessage();
            // Cleanup is not reached if Import throws, so the work done by Prepare is left in
            // place on failure.
            Cleanup(importers);
        }

        /// <summary>
        /// Prepare method for each table data importer.
        /// </summary>
        private void Prepare(IEnumerable<TableDataImporter> importers)
        {
            foreach (TableDataImporter importer in importers)
            {
                importer.Prepare();
            }
        }

        /// <summary>
        /// Imports the provided table data importers.
        /// </summary>
        /// <param name="importers">Imports tables.</param>
        private void Import(IEnumerable<TableDataImporter> importers)
        {
            // Smaller importers are placed at the end of the list, and the loop walks backwards,
            // so they are tried first. Walking backwards also lets RemoveAt drop a finished
            // importer without skipping the next one.
            var remainingImporters = importers.OrderByDescending(i => i.Count).ToList();
            bool ignoreFailures = false;

            // Each round is one pass over the remaining importers. Rounds alternate between strict
            // and lenient attempts, and an importer that succeeds is removed, so tables that
            // depend on others can succeed in a later round.
            while (remainingImporters.Count > 0)
            {
                int net = 0;
                using (new TraceContext(Configuration.Tracer))
                {
                    for (int i = remainingImporters.Count - 1; i >= 0; i--)
                    {
                        TableDataImporter importer = remainingImporters[i];

                        int delta;
                        if (importer.TryImport(ignoreFailures, out delta))
                        {
                            remainingImporters.RemoveAt(i);
                        }

                        // The delta is added up even when TryImport fails, so a lenient pass that
                        // partly loads rows still counts as progress and earns another round.
                        net += delta;
                    }
                }

                // The loop only stops after a lenient pass that changed nothing. A strict pass
                // with no progress still gets one lenient pass before giving up.
                if (net == 0 && ignoreFailures)
                {
                    break;
                }

                // Passes alternate strict, lenient, strict, and so on. For example, if a strict
                // pass fails, a lenient pass loads 5 rows, and the next strict pass finishes, the
                // importer is removed in the third round.
                ignoreFailures = !ignoreFailures;
            }

            // Any importer still listed here never finished, and its last exception goes into the
            // AggregateException.
            if (remainingImporters.Any())
            {
                throw NewTableDataImportFailedException(remainingImporters);
            }
        }

        /// <summary>
        /// Cleanup method for each table data importer.
        /// </summary>
        private void Cleanup(IEnumerable<TableDataImporter> importers)
        {
            foreach (TableDataImporter importer in importers)
            {
                importer.Cleanup();
            }
        }

        /// <summary>
        /// Gets all table data instances.
        /// </summary>
        private IEnumerable<TableDataSerializer> GetTableData()
        {
            var persistor = new TableDataPersistor(Configuration, TableDataPersistorFileType.JSON);
            // Upgrade and uninstall leave install-only tables out, and every other mode loads them all.
            LoadOptions options = Mode == ImportMode.Upgrade || Mode == ImportMode.Uninstall ? LoadOptions.UpgradeOnly : LoadOptions.None;
            return persistor.Load(options);
        }

        /// <summary>
        /// Gets all table data importers.
        /// </summary>
        private IEnumerable<TableDataImporter> GetTableDataImporters(DbContext context)
        {
            IEnumerable<TableDataSerializer> tablesData = GetTableData();
            return tablesData.Select(table => NewTableDataImporter(context, table));
        }

        /// <summary>
        /// Creates a new <see cref="TableDataImporter"/> instance associated with the provided database context and table data.
        /// </summary>
        /// <param name="context">Provides data base access.</param>
        /// <param name="table">Table data required by the importer.</param>
        private TableDataImporter NewTableDataImporter(DbContext context, TableDataSerializer table)
        {
            return new TableDataImporter(Configuration.Tracer, context, table, Mode);
        }

        public void Convert()
        {
            IList<TableDataSerializer> serializers = GetXmlTableData().ToList();

            TracePreparingForTableDataConvertMessage();

            TraceConvertingTableDataMessage();
            Convert(serializers);

            TraceFinalizingTableDataConvertMessage();
        }

        private void Convert(IEnumerable<TableDataSerializer> dataSerializers)
        {
            // Larger files sort first, and the backward loop saves the smallest first. The removal
            // inside the loop has no effect beyond this method.
            var remainingSerializers = dataSerializers.OrderByDescending(i => i.Records.Count).ToList();

            TableDataPersistor persistor = new TableDataPersistor(Configuration, TableDataPersistorFileType.JSON);
            using (new TraceContext(Configuration.Tracer))
            {
                for (int i = remainingSerializers.Count - 1; i >= 0; i--)
                {
                    TableDataSerializer dataSerializer = remainingSerializers[i];
                    persistor.Save(dataSerializer);

                    remainingSerializers.RemoveAt(i);
                }
            }
        }

        private IEnumerable<TableDataSerializer> GetXmlTableData()
        {
            // Conversion reads the XML files and writes them back through a JSON persistor.
            var persistor = new TableDataPersistor(Configuration, TableDataPersistorFileType.XML);
            LoadOptions options = Mode == ImportMode.Upgrade || Mode == ImportMode.Uninstall ? LoadOptions.UpgradeOnly : LoadOptions.None;
            return persistor.Load(options);
        }

        /// <summary>
        /// Creates a new <see cref="AggregateException"/> that represents failures encountered during table data import.
        /// </summary>
        /// <param name="importers">Importers encapsulating exceptions.</param>
        private static AggregateException NewTableDataImportFailedException(IEnumerable<TableDataImporter> importers)
        {
            // Every importer passed in is assumed to have failed at least once. An importer with
            // no LastException would put a null into the AggregateException.
            var exceptions = importers.Select(importer => importer.LastException);
            return new AggregateException("Failed to import table data.", exceptions);
        }

        /// <summary>
        /// Traces a message that represents work to be done prior to table data importing.
        /// </summary>
        private void TracePreparingForTableDataImportMessage()
        {
            Configuration.Tracer.Message("Preparing tables for import.");
        }

        /// <summary>
        /// Traces a message that represents the population of table data.
        /// </summary>
        private void TraceImportingTableDataMessage()
        {
            Configuration.Tracer.Message("Populating tables.");
        }

        /// <summary>
        /// Traces a message that represents work to be done after table data importing.
        /// </summary>
        private void TraceFinalizingTableDataImportMessage()
        {
            Configuration.Tracer.Message("Finalizing import.");
        }

        private void TracePreparingForTableDataConvertMessage()
        {
            Configuration.Tracer.Message("Preparing tables for conversion.");
        }

        private void TraceConvertingTableDataMessage()
        {
            Configuration.Tracer.Message("Converting files.");
        }

        private void TraceFinalizingTableDataConvertMessage()
        {
            Configuration.Tracer.Message("Finalizing conversion.");
        }

        /// <summary>
        /// Traces the number of records that were inserted, updated, and deleted.
        /// </summary>
        /// <param name="stats"><see cref="TableDataImporterStats"/> instance containing stats.</param>
        private void TraceTableStatsMessage(string table, TableDataImporterStats stats)
        {
            stats.Embed("[#TableName#] - Insert #Inserted#, Update #Updated#, Delete #Deleted#")
                .Value("TableName", table).Emit(Configuration.Tracer.Message);
        }
    }
}
