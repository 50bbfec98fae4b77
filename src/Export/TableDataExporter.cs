/*
 * Loads one table's rows into a TableDataHolder. LoadFrom wraps the table configuration in a
 * disposable ExportingTableConfig that carries an added grouping column name, then runs its query.
 * The reader's fields are matched to schema columns, and a default is recorded for each
 * non-excluded column. Each row becomes a Record holding its value pairs and, when present, a
 * scrubbed grouping value. Any failure is rethrown as an InvalidOperationException carrying the
 * table name, and the total record count is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.DataSerialization;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DataAccess.Schema;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class TableDataExporter
    {
        /// <summary>
        /// Field name the query may add for grouping; GetColumnSchemas skips it so it never becomes
        /// a Column.
        /// </summary>
        private const string AddedGroupingColumnName = "boa_DBVT_GroupByValueColumn";
        #region Fields (1)

        private readonly TableConfig m_TableConfig;

        #endregion Fields

        #region Constructors (1)

        public TableDataExporter(TableConfig tableConfig)
        {
            m_TableConfig = tableConfig;
            // The holder's Properties are replaced with ones built from the table configuration
            // before any load.
            DataHolder = new TableDataHolder {Properties = new TableDataProperties(tableConfig)};
        }

        #endregion Constructors

        #region Properties (1)

        internal TableDataHolder DataHolder { get; set; }

        #endregion Properties

        #region Methods (4)

        // Public Methods (1) 

        public int LoadFrom(DbContext context)
        {
            using (var tableConfig = new ExportingTableConfig(context, m_TableConfig, AddedGroupingColumnName))
            {
                RetrieveAndStoreRecords(tableConfig);
            }
            // Counted after the configuration is disposed; the result sums records across all
            // groups.
            return GetLoadedRecordCount();
        }

        // Private Methods (3) 

        private int GetLoadedRecordCount()
        {
            return DataHolder.RecordCount();
        }
        
        private void RetrieveAndStoreRecords(ExportingTableConfig config)
        {
            try
            {
                using (IDataReader reader = config.Context.Read(config.LoadDataQuery))
                {
                    Table table = config.Context.TransactionSchema.GetTableByName(config.TableName);
                    List<Column> columnSchemas = GetColumnSchemas(reader, table);

                    BuildColumnDefaults(config, columnSchemas);

                    string groupingColumnName = config.SplitDataColumnName;
                    while (reader.Read())
                    {
                        Record record = GetRecord(reader, columnSchemas, config.ExcludeColumns, groupingColumnName);
                        DataHolder.AddRecord(record);
                    }
                }
            }
            catch(Exception ex)
            {
                // The original exception is kept as the inner exception, and the table name is
                // stored under Data["Table"].
                throw NewFailureLoadingRecordsException(config.TableName, ex);
            }
        }

        private void BuildColumnDefaults(ExportingTableConfig config, IEnumerable<Column> columnSchemas)
        {
            foreach(Column column in columnSchemas)
            {
                var columnDefault = new TableDataDefault();
                // Excluded columns get no default; the TableDataDefault created for them is
                // discarded.
                if(!config.ExcludeColumns.Contains(column.Name))
                {
                    columnDefault.Key = column.Name;
                    string value = column.CleanDefaultValue();
                    // An empty or missing default is written as the NULL placeholder so it stays
                    // distinct from an empty-string value.
                    columnDefault.Value = string.IsNullOrEmpty(value) ? RecordHelpers.NullPlaceHolder
                                                                      : column.DataFormat(value);
                    DataHolder.AddDefault(columnDefault);
                }
            }
        }

        private static Record GetRecord(IDataReader reader, List<Column> columns, List<string> excludeColumns, string groupingColumnName)
        {
            var record = new Record();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Field names are compared case-sensitively with the split column name.
                if (!string.IsNullOrWhiteSpace(groupingColumnName) && reader.GetName(i).Equals(groupingColumnName, StringComparison.InvariantCulture))
                {
                    record.SplittingGroupValue = SqlHelpers.ScrubValue(reader[i].ToString());
                    // The added grouping column is absent from columns, so when it is the last
                    // field its index equals columns.Count and it is skipped; a real table column
                    // used for grouping has a lower index and is also exported as a value.
                    // Example: three real fields plus the added one at index 3 give columns.Count
                    // 3, so the added one is skipped.
                    if (i >= columns.Count) continue;
                }

                Column column = columns[i];
                bool isExcluded = column.IsExcluded(excludeColumns);
                if (isExcluded) continue;

                object val = reader[i];
                string pair;
                // When TryGetValuePair returns false the column is left out of this record.
                if (column.TryGetValuePair(val, out pair))
                {
                    record.Values.Add(pair);
                }
            }

            return record;
        }

        private List<Column> GetColumnSchemas(IDataReader reader, Table table)
        {
            var columns = new List<Column>();

            // One auto-incrementing column is enough to mark the whole table as needing identity
            // insert.
            if (table.HasAutoIncrementingColumn)
                DataHolder.RequiresIdentityInsert = true;

            for (int i = 0; i < reader.FieldCount; i++)
            {
                var colName = reader.GetName(i);

                // Ordinal comparison, so only the exact added name is skipped.
                if (colName.Equals(AddedGroupingColumnName)) continue;

                Column column = table.GetColumnByName(colName);
                columns.Add(column);
            }

            return columns;
        }

        private static InvalidOperationException NewFailureLoadingRecordsException(string table, Exception original)
        {
            var exception = new InvalidOperationException("Failed to load records from table.", original);

            exception.Data["Table"] = table;

            return exception;
        }
        #endregion Methods
    }
}
