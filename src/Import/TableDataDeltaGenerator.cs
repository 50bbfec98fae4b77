/*
 * Builds a SQL delta script that turns the rows held in TableData, the current data, into the rows
 * in target. Rows only in target become guarded INSERTs, rows in both but differing become UPDATEs
 * of the changed columns, and rows only in TableData become DELETEs. The counts are returned in
 * TableDataImporterStats. Rows are paired through TryGetRecordByRecord using the table schema from
 * the context's transaction schema. Every WHERE clause is built from the table's primary key
 * columns. Column defaults are always looked up in TableData.Defaults, never in the target's.
 */
using BrareRio.DatabaseVersioning.Library.DataSerialization;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DataAccess.Schema;
using BrareRio.Utilities.Diagnostics.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    internal sealed class TableDataDeltaGenerator : TableDataOperation
    {
        public TableDataDeltaGenerator(Tracer tracer, DbContext context, TableDataSerializer tableData)
            : base(tracer, context, tableData)
        {
        }

        /// <summary>
        /// The script collects statements across calls, while the stats start at zero for each
        /// call. The first pass walks target rows to find inserts and updates, and the second walks
        /// TableData rows to find deletes.
        /// </summary>
        internal TableDataImporterStats Generate(TableDataDeltaScript script, TableDataSerializer target)
        {
            TableDataImporterStats stats = new TableDataImporterStats();

            var table = Context.TransactionSchema.GetTableByName(TableData.TableName);

            Record dbRecord;
            foreach (Record newRecord in target.Records)
            {
                // Here dbRecord receives the matching row from TableData, the current side.
                if (!TryGetRecordByRecord(TableData, table, newRecord, out dbRecord))
                {
                    string sql = CreateInsertStatement(table, newRecord);
                    script.InsertStatements.Add(sql);
                    stats.Inserted++;
                    continue;
                }

                // A row found by key but differing in any column becomes one update; a row whose
                // cells differ only where one side leaves out a column at its default is skipped.
                if (!newRecord.Matches(dbRecord))
                {
                    var updatedValues = GetUpdatedValues(newRecord, dbRecord);
                    if (updatedValues.Count == 0) continue;

                    string sql = CreateUpdateStatement(table, newRecord, updatedValues);
                    script.UpdateStatements.Add(sql);
                    stats.Updated++;
                    continue;
                }
            }

            // This pass only detects deletions. Rows present on both sides were already handled
            // above, so the matched record is not used.
            foreach (Record currentRecord in TableData.Records)
            {
                if (!TryGetRecordByRecord(target, table, currentRecord, out dbRecord))
                {
                    string sql = CreateDeleteStatement(table, currentRecord);
                    script.DeleteStatements.Add(sql);
                    stats.Deleted++;
                    continue;
                }
            }

            return stats;
        }

        private string CreateInsertStatement(Table table, Record record)
        {
            // Only cells that differ from their default go into the INSERT. Both the column list
            // and the VALUES list iterate the same sorted dictionary, so columns and values line
            // up.
            var changedValues = GetChangedValues(record);

            StringBuilder sb = new StringBuilder();

            // The insert is guarded on the primary key, so rerunning the script skips rows that
            // already exist. For key Id = 5 in table T this gives IF NOT EXISTS ( SELECT * FROM
            // [T] WHERE [Id] = 5 ), then BEGIN, the INSERT, and END.
            sb.Append("IF NOT EXISTS ( SELECT * FROM [");
            sb.Append(TableData.TableName);
            sb.Append("] WHERE ");
            int i = 0;
            foreach (string key in table.PrimaryKeyColumnNames)
            {
                // A key column missing from Cells throws KeyNotFoundException.
                string value = Literal(record, key);
                sb.Append("[" + key + "] = " + value);
                if (i < table.PrimaryKeyColumnNames.Length - 1)
                {
                    sb.Append(" AND ");
                }
                i++;
            }
            sb.Append(" )");

            sb.AppendLine();
            sb.Append("BEGIN");
            sb.AppendLine();

            sb.Append("\tINSERT INTO [");
            sb.Append(TableData.TableName);
            sb.Append("] (");
            i = 0;
            foreach (string key in changedValues.Keys)
            {
                sb.Append("[" + key + "]");
                if (i < changedValues.Keys.Count - 1)
                {
                    sb.Append(", ");
                }
                i++;
            }
            sb.Append(") VALUES (");
            i = 0;
            foreach (string key in changedValues.Keys)
            {
                sb.Append(changedValues[key]);
                if (i < changedValues.Keys.Count - 1)
                {
                    sb.Append(", ");
                }
                i++;
            }
            sb.Append(")");

            sb.AppendLine();
            sb.Append("END");

            return sb.ToString();
        }
        
        private IDictionary<string, string> GetChangedValues(Record record)
        {
            SortedDictionary<string, string> values = new SortedDictionary<string, string>();

            foreach (string key in record.Cells.Keys)
            {
                string value;
                // A column with no default is compared against null, so any non-null cell in it is
                // kept.
                if (!TryGetDefaultValueByKey(key, out value))
                {
                    value = null;
                }

                // The raw cell is compared with the raw default before either is turned into a
                // literal. With a default of 0 and a cell of 0, the column is left out of the
                // INSERT.
                if (!string.Equals(value, record.Cells[key]))
                {
                    values.Add(key, Literal(record, key));
                }
            }

            return values;
        }

        private bool TryGetDefaultValueByKey(string key, out string value)
        {
            // This is a linear scan where the first match wins. string.Equals here is ordinal and
            // case-sensitive, so a key differing only in case finds no default.
            foreach (TableDataDefault tableDataDefault in TableData.Defaults)
            {
                if (string.Equals(tableDataDefault.Key, key))
                {
                    value = tableDataDefault.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }

        private string CreateUpdateStatement(Table table, Record fromRecord, IDictionary<string, string> updatedValues)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("UPDATE [");
            sb.Append(TableData.TableName);
            sb.Append("] SET ");

            int i = 0;
            // Only the changed columns are set, in sorted key order. Their values are already SQL
            // literals from GetUpdatedValues.
            foreach (string column in updatedValues.Keys)
            {
                sb.Append("[" + column + "] = " + updatedValues[column]);
                if (i < updatedValues.Keys.Count - 1)
                {
                    sb.Append(", ");
                }
                i++;
            }

            sb.Append(" WHERE ");
            // The key values come from fromRecord, which at the call site is the target row paired
            // with the current one.
            for (int j = 0; j < table.PrimaryKeyColumnNames.Length; j++)
            {
                string column = table.PrimaryKeyColumnNames[j];
                string value = Literal(fromRecord, column);
                sb.Append("[" + column + "] = " + value);
                if (j < table.PrimaryKeyColumnNames.Length - 1)
                {
                    sb.Append(" AND ");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Compares every column that either record holds; a column that a record leaves out holds
        /// its default. The value written comes from toRecord, the target row.
        /// </summary>
        private SortedDictionary<string, string> GetUpdatedValues(Record toRecord, Record fromRecord)
        {
            SortedDictionary<string, string> values = new SortedDictionary<string, string>();

            // The union means a column held by only one record is still compared, through its
            // default. For example, if current has Flag = 1, target leaves Flag out, and its
            // default is 0, the result is SET [Flag] = 0.
            foreach (string key in toRecord.Cells.Keys.Union(fromRecord.Cells.Keys))
            {
                string fromCell = GetValueOrDefault(fromRecord, key);
                string toCell = GetValueOrDefault(toRecord, key);

                bool isChanged = !string.Equals(fromCell, toCell);
                if (isChanged)
                {
                    values.Add(key, toCell);
                }
            }

            return values;
        }

        /// <summary>
        /// The SQL literal of a column: the record's cell, else the column's default, else NULL.
        /// </summary>
        private string GetValueOrDefault(Record record, string key)
        {
            string value;
            // The record's cell is tried first and the default second. Only when both are missing
            // is the NULL placeholder used, and it becomes NULL when turned into a literal.
            if (!record.Cells.TryGetValue(key, out value) && !TryGetDefaultValueByKey(key, out value))
            {
                value = RecordHelpers.NullPlaceHolder;
            }

            return RecordHelpers.TranscodeValueToSqlLiteral(value);
        }

        /// <summary>
        /// Cells hold SQL literals, but for the placeholders of NULL and the empty string, which
        /// become literals here.
        /// </summary>
        private static string Literal(Record record, string key)
        {
            return RecordHelpers.TranscodeValueToSqlLiteral(record.Cells[key]);
        }

        private string CreateDeleteStatement(Table table, Record record)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM [");
            sb.Append(TableData.TableName);
            sb.Append("] WHERE ");

            for (int i = 0; i < table.PrimaryKeyColumnNames.Length; i++)
            {
                string key = table.PrimaryKeyColumnNames[i];
                // The delete matches on the current record's key values, because such a row has no
                // counterpart in target.
                string value = Literal(record, key);
                
                sb.Append("[" + key + "] = " + value);
                
                if (i < table.PrimaryKeyColumnNames.Length - 1)
                {
                    sb.Append(" AND ");
                }
            }

            return sb.ToString();
        }
    }
}
