/*
 * Exports row data for the configured tables to JSON through TableDataPersistor. ScriptData stops
 * at once when no tables are configured; otherwise it clears existing data and opens one DbContext
 * for the whole run. Every table in its transaction schema is then checked against configuration.
 * Tables marked for scripting are loaded by a TableDataExporter and saved as a single file or,
 * when split, as one properties file plus one file per group value.
 */
using System.Collections.Generic;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.DataSerialization;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.Utilities.Contracts;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Text.DynamicSubstitution;
using System.Linq;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class DatabaseTableDataScripter
    {
        #region Constructors (1)

        public DatabaseTableDataScripter(ProjectConfiguration configuration)
        {
            Require.Arg("configuration", configuration).NotNull();

            Configuration = configuration;
        }

        #endregion Constructors

        #region Properties (1)

        private ProjectConfiguration Configuration { get; set; }

        #endregion Properties

        #region Methods (6)

        // Public Methods (1) 

        public void ScriptData()
        {
            var definition = Configuration.ComponentDefinition;
            // With no configured tables ClearExisting is not called, so earlier output is left in
            // place.
            if (!definition.Tables.Any()) return;

            TableDataPersistor.ClearExisting(Configuration);
            ScriptDatabaseTablesData();
        }

        // Private Methods (5) 

        private void ScriptDatabaseTablesData()
        {
            TraceScriptingDataMessage();

            // The context is opened once and disposed after every table has been processed, so all
            // tables are read through the same context.
            using (new TraceContext(Configuration.Tracer))
            using (DbContext context = Configuration.CreateDbContext())
            {
                var schema = context.TransactionSchema;
                foreach(var table in schema.FindAllTables())
                {
                    ScriptTableData(table, context);
                }
            }
        }

        private void ScriptTableData(DataAccess.Schema.Table table, DbContext context)
        {
            // A table without configuration, or whose configuration says not to script it, is only
            // traced at debug level.
            var tableConfig = Configuration.GetTableConfig(table.Name, false);
            if (tableConfig == null || !tableConfig.ShouldScript) 
            {
                TraceTableSkippedDebug(table.Name);
                return;
            }

            var exporter = new TableDataExporter(tableConfig);
            int recordCount = exporter.LoadFrom(context);

            TraceTableRecordCountDebug(table.Name, recordCount);
                                
            var dataHolder = exporter.DataHolder;

            var persistor = new TableDataPersistor(Configuration, TableDataPersistorFileType.JSON);
            if (tableConfig.SplittingData)
            {
                // In split mode a file with the table properties and an empty record list is saved
                // first, and each group is then saved separately under the group name and its key.
                persistor.Save(new TableDataSerializer(dataHolder.Properties, new List<Record>(), false));
                            
                foreach(var kvp in dataHolder.Records)
                {
                    // Records without a group value sit under the holder's fixed non-splitting key
                    // and are saved as a group with that key.
                    persistor.Save(new TableDataSerializer(dataHolder.Properties, kvp.Value, true), tableConfig.GroupName, kvp.Key);
                }
            }
            else
            {
                // If any records exist but none lack a group value, GetDefaultRecordSet throws
                // KeyNotFoundException.
                var data = dataHolder.GetDefaultRecordSet();
                persistor.Save(new TableDataSerializer(dataHolder.Properties, data, false));
            }
        }

        private void TraceScriptingDataMessage()
        {
            Configuration.Tracer.Message(@"Scripting data.");
        }

        private void TraceTableRecordCountDebug(string tableName, int recordCount)
        {
            // Emits text such as "Orders (12 records)" at debug level.
            Embed.Into("#TableName# (#RecordCount# records)")
                .Value("TableName", tableName)
                .Value("RecordCount", recordCount)
                .Emit(Configuration.Tracer.Debug);
        }

        private void TraceTableSkippedDebug(string tableName)
        {
            Embed.Into("#TableName# (skipped)")
                .Value("TableName", tableName)
                .Emit(Configuration.Tracer.Debug);
        }

        #endregion Methods
    }
}
