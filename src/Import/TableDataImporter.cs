/*
 * Brings one table's rows in line with a set of serialized records by building T-SQL and running
 * it in staged batches. Outside Install mode, Prepare adds a temporary state column and marks the
 * rows in scope as Dirty. A delta script is then built once on first use: it verifies existing
 * rows, nulls and deletes rows still Dirty, inserts missing rows and updates the rest. Cleanup
 * then drops the state column. Per-column rules come from the transaction schema and are cached by
 * column name, and the delete-stage scripts read that cache. TryImport can be called again after a
 * partial run, because the cached script tracks completed batches and the next call picks up the
 * remaining work.
 */
using BrareRio.DatabaseVersioning.Library.DataSerialization;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DataAccess.Schema;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Text;
using BrareRio.Utilities.Text.DynamicSubstitution;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Expected call order is Prepare, then TryImport one or more times, then Cleanup, because
    /// outside Install mode the generated statements name the state column that Prepare adds and
    /// Cleanup drops.
    /// </summary>
    internal sealed class TableDataImporter
        : TableDataOperation
    {
        public TableDataImporter(Tracer tracer, DbContext context, TableDataSerializer tableData, ImportMode mode)
            : base(tracer, context, tableData)
        {
            EncounteredUniqueConstraintError = false;
            Mode = mode;
        }

        /// <summary>
        /// Install skips the state column, verification and deletes. Uninstall builds no per-record
        /// statements. Upgrade also tags rows with record states.
        /// </summary>
        private ImportMode Mode
        {
            get;
            set;
        }

        /// <summary>
        /// Counts serialized records, not generated statements.
        /// </summary>
        public int Count
        {
            get { return TableData.Records.Count; }
        }

        /// <summary>
        /// Any unique-constraint failure in any stage sets this flag, but it is read and cleared
        /// only after the insert stage. A failure in the update stage therefore carries over to the
        /// next TryImport call.
        /// </summary>
        private bool EncounteredUniqueConstraintError
        {
            get;
            set;
        }

        /// <summary>
        /// Loaded from the transaction schema on first use and kept, so later schema changes are
        /// not seen.
        /// </summary>
        private IEnumerable<UniqueKey> UniqueKeys
        {
            get
            {
                if (m_UniqueKeys == null)
                {
                    var sourceSchema = Context.TransactionSchema;
                    m_UniqueKeys = sourceSchema.GetUniqueKeysByTableName(TableData.TableName);
                }

                return m_UniqueKeys;
            }
        }

        /// <summary>
        /// Returns true only when the name matches, ignoring case, a column flagged Key in one of
        /// the table's unique keys. With no unique keys, every column yields false. All keys are
        /// scanned on each call.
        /// </summary>
        private bool IsUniqueKeyColumn(string name)
        {
            foreach (var uniqueKey in UniqueKeys)
            {
                foreach (var column in uniqueKey.Columns)
                {
                    if (name.EqualsNoCase(column.ColumnName))
                    {
                        if (column.Key)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Holds the latest foreign-key or unique-constraint failure. It is not cleared when later
        /// batches succeed, and other exceptions are rethrown rather than stored.
        /// </summary>
        public Exception LastException
        {
            get;
            private set;
        }

		/// <summary>
		/// In Upgrade and Uninstall this must run before TryImport, because the verification,
		/// insert, update and delete statements refer to the column it creates.
		/// </summary>
		public void Prepare()
		{
			if ( Mode == ImportMode.Install )
				return;

            // The column is added in its own execution so it exists before the batch that names it
            // in an UPDATE is compiled.
            AppendStateColumn();
		    DefaultStateColumn();
		}

        private void AppendStateColumn()
        {
            var append = CreateStateColumnAppendScript();
            Context.Execute(append);
        }

        private string CreateStateColumnAppendScript()
        {
            // A nullable TINYINT is enough for the RecordState values 0 to 4.
            return string.Format(@"ALTER TABLE [{0}] ADD [{1}] TINYINT", TableData.TableName, RecordStateColumnName);
        }

        private void DefaultStateColumn()
		{
			var defaults = CreateStateColumnDefaultScript();
			Context.Execute( defaults );
		}

		/// <summary>
		/// The where clause is inserted as raw SQL text, so it must be valid against this table.
		/// Both updates are sent as one command.
		/// </summary>
		public string CreateStateColumnDefaultScript()
		{
			// All rows start as Default. Rows in this table's scope become Dirty. Any row still
			// Dirty when deletes run is removed, so in scope means "owned by this data". Without a
			// where clause every row is in scope.
			return string.Format(@"
                    UPDATE [{0}] SET [{1}] = {2}
                    UPDATE [{0}] SET [{1}] = {3} WHERE {4}
            ", TableData.TableName, RecordStateColumnName, (int)RecordState.Default, (int)RecordState.Dirty, string.IsNullOrWhiteSpace(TableData.WhereClause) ? "1 = 1" : TableData.WhereClause);
		}

		/// <summary>
		/// Install never added the column, so there is nothing to drop. In other modes this must
		/// follow the last TryImport, since pending statements would name the dropped column.
		/// </summary>
		public void Cleanup()
        {
			if ( Mode == ImportMode.Install )
				return;

            DropStateColumn();
        }

        private void DropStateColumn()
        {
			var drop = CreateStateColumnDropScript();
			Context.Execute( drop );
        }

		public string CreateStateColumnDropScript()
		{
			return string.Format(@"ALTER TABLE [{0}] DROP COLUMN [{1}]", TableData.TableName, RecordStateColumnName);
		}

        /// <summary>
        /// Returns true once no statements remain. The executed count covers only statements sent
        /// in this call. After a false result, the cached delta script keeps what is left, and a
        /// later call resumes at the first stage with work, with batch size back at one.
        /// </summary>
        public bool TryImport(bool skipOverFailures, out int executed)
        {
            // The first access here builds the whole delta script.
            if (!DeltaScript.HasUnexecutedContent())
            {
                executed = 0;
                return true;
            }

            TraceTableDeltaCountDebug(TableData.TableName, DeltaScript.UnexecutedCount);
            using (new TraceContext(Tracer))
            {
                // Total is the unexecuted count at the start of this call, so progress percentages
                // describe the work left, not the whole script.
                var status = new Status(Tracer, DeltaScript.UnexecutedCount, skipOverFailures);
                ExecuteStatements(status);

                if (DeltaScript.UnexecutedCount > 0)
                {
                    TraceDeltasRemainingDebug(DeltaScript.UnexecutedCount);
                }

                executed = status.Executed;
            }

            return !DeltaScript.HasUnexecutedContent();
        }

        /// <summary>
        /// Stages run in a fixed order, and this call stops when a stage leaves statements behind.
        /// Verification marks rows to keep before deletes look for Dirty rows, and nulling comes
        /// before deleting. Only the delete stage can be passed over, when skipOverFailures is set,
        /// so inserts and updates proceed with some deletes pending.
        /// </summary>
        private void ExecuteStatements(Status status)
        {
            ExecuteStatements(DeltaScript.InitializationStatements, status);
            if (DeltaScript.InitializationStatements.AnyUnexecutedStatements())
                return;

            ExecuteStatements(DeltaScript.UpdateNullableColumnsBeforeDeleteStatements, status);
            if (DeltaScript.UpdateNullableColumnsBeforeDeleteStatements.AnyUnexecutedStatements())
                return;

            ExecuteStatements(DeltaScript.DeleteStatements, status);
            if (!status.SkipOverFailures && DeltaScript.DeleteStatements.AnyUnexecutedStatements())
                return;

            ExecuteStatements(DeltaScript.InsertStatements, status);

            // A unique-key clash during inserts is handled by overwriting the unique-key columns
            // of rows still Dirty with random values, so rows due for deletion stop holding keys
            // that new rows need. Any inserts still unexecuted make this call return at the next
            // check.
            if (EncounteredUniqueConstraintError)
            {
                ExecuteStatements(DeltaScript.UniqueConstraintOverrideStatements, status);
                EncounteredUniqueConstraintError = false;
            }

            // Updates match rows by key, so they wait until every insert has run.
            if (DeltaScript.InsertStatements.AnyUnexecutedStatements())
                return;

            ExecuteStatements(DeltaScript.UpdateStatements, status);
        }

        /// <summary>
        /// While batches succeed, the batch size grows 1, 2, 4, 8, 8 and so on, capped at
        /// MaxBatchSize, and the first failed batch ends the stage for this call. Each call starts
        /// again at size one, so a statement that sank a larger batch is later sent alone, where
        /// its failure can be pinned to it.
        /// </summary>
        private void ExecuteStatements(TableDataScriptCollection statements, Status status)
        {
            if (!statements.AnyUnexecutedStatements())
            {
                return;
            }

            var batchSize = 1;
            while (statements.AnyUnexecutedStatements())
            {
                if (!TryExecuteStatementBatch(statements, batchSize, status))
                {
                    return;
                }
                batchSize = batchSize < MaxBatchSize ? batchSize * 2 : batchSize;
            }
        }

        /// <summary>
        /// Sends the batch as one command. Foreign-key and unique-constraint errors return false,
        /// and only a one-statement batch is marked failed, since with more statements the failing
        /// one is not known. Any other exception propagates and stops the import.
        /// </summary>
        private bool TryExecuteStatementBatch(TableDataScriptCollection statements, int batchSize, Status status)
        {
            List<TableDataScript> batch;
            var batchId = GetBatch(statements, batchSize, out batch);

            var batchSQL = BuildBatchSQLStatement(batch);
            try
            {
                Context.Execute(batchSQL);
            }
            catch (Exception ex)
            {
                if (ex.IsForeignKeyException())
                {
                    Context.LogSqlEvent(@"============================+ Received FK Exception +==========================");
                    if (batch.Count == 1)
                    {
                        statements.FailStatement(batch[0]);
                    }

                    LastException = ex;
                    return false;
                }

                if (ex.IsUniqueConstraintKeyException())
                {
                    Context.LogSqlEvent(@"---------------------------=+ Received UQ Exception +=-------------------------");
                    // Lets the insert stage decide to run the unique-constraint override
                    // statements.
                    EncounteredUniqueConstraintError = true;
                    if (batch.Count == 1)
                    {
                        statements.FailStatement(batch[0]);
                    }

                    LastException = ex;
                    return false;
                }
                else
                {
                    throw;
                }
            }

            // The batch GetBatch issued is what gets marked complete, while progress counts the
            // statements actually sent.
            statements.MarkBatchComplete(batchId);
            status.Executed += batch.Count;

            return true;
        }

        /// <summary>
        /// takeSize is capped at the collection's Count: for example, batchSize 8 on a collection
        /// of 3 asks for 3. GetSortedBatch chooses which statements come back, and the id it
        /// returns is what MarkBatchComplete accepts.
        /// </summary>
        private static int GetBatch(TableDataScriptCollection statements, int batchSize, out List<TableDataScript> batch)
        {
            var takeSize = batchSize > statements.Count ? statements.Count : batchSize;
            var batchId = 0;
            batch = statements.GetSortedBatch(takeSize, out batchId);
            return batchId;
        }

        /// <summary>
        /// Statements are joined with line breaks into one command text, so each batch is a single
        /// execution.
        /// </summary>
        private static string BuildBatchSQLStatement(List<TableDataScript> batch)
        {
            var builder = new StringBuilder();
            batch.ForEach(statement => builder.AppendLine(statement.SqlStatement));
            return builder.ToString();
        }

        /// <summary>
        /// Built on first access and then reused. The completion state of its statements lives in
        /// this instance, which is what lets repeated TryImport calls resume.
        /// </summary>
        private TableDataDeltaScript DeltaScript
        {
            get { return m_DeltaScript ?? (m_DeltaScript = GetDeltaScript()); }
        }

        /// <summary>
        /// The delete-related scripts are added after all records, because they read ColumnSpecs,
        /// which record processing fills, and they check whether any inserts were produced.
        /// </summary>
        private TableDataDeltaScript GetDeltaScript()
        {
            var deltaScript = new TableDataDeltaScript();

            var table = Context.TransactionSchema.GetTableByName(TableData.TableName);
            foreach (var record in TableData.Records)
            {
                AddRecordToDeltaScript(table, record, deltaScript);
            }
            AddDeleteScriptToDeltaScript(deltaScript);

            return deltaScript;
        }

        /// <summary>
        /// Each value is routed by its cached column spec. Primary-key columns become WHERE
        /// conditions, and each other column goes to exactly one of the install-only or regular
        /// update lists. The insert list holds non-nullable and unique-key columns, so nullable
        /// columns outside unique keys reach a new row only through later updates.
        /// </summary>
        private void AddRecordToDeltaScript(Table table, Record record, TableDataDeltaScript deltaScript)
        {
            var insertColumns = new List<ColumnValue>();
            var updateOnInstallColumns = new List<ColumnValue>();
            var updateColumns = new List<ColumnValue>();
            var conditions = new List<ColumnValue>();
            var columns = new List<string>();

            foreach (var value in record.Values)
            {
                var column = ColumnValue.Parse(value);
                columns.Add(column.Name);
                var columnSpec = GetOrCreateColumnSpec(table, column.Name);
                if (columnSpec.InsertValue)
                {
                    insertColumns.Add(column);
                }
                if (columnSpec.UpdateValueOnInsert)
                {
                    updateOnInstallColumns.Add(column);
                }
                if (columnSpec.UpdateValue)
                {
                    updateColumns.Add(column);
                }
                if (columnSpec.ConditionalValue)
                {
                    conditions.Add(column);
                }
            }
            // Defaults fill only the columns this record leaves out.
            AddDefaultValues(table, columns, insertColumns, updateOnInstallColumns, updateColumns);

            // ColumnSpecs has already been filled for this record, and the Dirty-row nulling later
            // reads it even in Uninstall.
            if (Mode == ImportMode.Uninstall)
            {
                // Nothing to do, no need to bother with instructions
                return;
            }

            // Only Upgrade has the state column, so only then are inserted rows tagged 3 and
            // updated rows 4. Because updateColumns always gains this entry, every record gets an
            // update statement in Upgrade, even one with nothing else to change.
            if (Mode == ImportMode.Upgrade)
            {
                insertColumns.Add(CreateRecordStateValue(RecordState.Inserted));
                updateColumns.Add(CreateRecordStateValue(RecordState.Updated));
            }

            // This check comes after the Uninstall return, so only Install and Upgrade require key
            // columns in the record.
            if (conditions.Count == 0)
            {
                throw NewMissingPrimaryKeyColumnsException(TableData.TableName);
            }

            // Verification runs first and sets matching rows to 2, taking them out of the Dirty
            // set before deletes run.
            if (Mode == ImportMode.Upgrade)
            {
                var verifyScript = CreateVerificationScript(conditions);
                deltaScript.InitializationStatements.Add(verifyScript);
            }

            // Every record gets an insert guarded by IF NOT EXISTS on its key, so rows already
            // present are changed only by the update statements.
            var insertScript = CreateInsertScript(insertColumns, conditions);
            deltaScript.InsertStatements.Add(insertScript);

            if (updateOnInstallColumns.Count > 0)
            {
                var updateScript = CreateUpdateOnInsertScript(updateOnInstallColumns, conditions);
                deltaScript.UpdateStatements.Add(updateScript);
            }
            
            if (updateColumns.Count > 0)
            {
                var updateScript = CreateUpdateScript(updateColumns, conditions);
                deltaScript.UpdateStatements.Add(updateScript);
            }
        }

        /// <summary>
        /// Deletes happen only outside Install, and only when the data asks to trim the table.
        /// </summary>
        private void AddDeleteScriptToDeltaScript(TableDataDeltaScript deltaScript)
        {
            if (Mode == ImportMode.Install)
            {
                // We never delete data in Install.
                return;
            }

			if (!TableData.Trim)
				return;

            var deleteSql = CreateDeleteScript();
            deltaScript.DeleteStatements.Add(deleteSql);

            // Nulls the columns that inserts leave out (nullable and not in a unique key) on the
            // rows about to be deleted, in a stage that runs before the deletes.
            AppendToDictionaryNullableUpdateForDirtyRecords(deltaScript.UpdateNullableColumnsBeforeDeleteStatements);

            //If we have InsertStatements, we may run into unique constraint conflicts
            //Add a nonsensical update to help avoid this
            if (deltaScript.InsertStatements.Count > 0)
            {
                // These run only after a unique-constraint failure in the insert stage. Uninstall
                // produces no inserts, so it never gets this statement.
                var uniqueConstraintUpdateStatement = CreateGibberishUpdateForDirtyRecords();
                deltaScript.UniqueConstraintOverrideStatements.Add(uniqueConstraintUpdateStatement);
            }
        }

        /// <summary>
        /// Covers only columns present in ColumnSpecs, that is, columns seen in records or
        /// defaults. If none of them is left out of inserts, no statement is added.
        /// </summary>
        private void AppendToDictionaryNullableUpdateForDirtyRecords(TableDataScriptCollection dataScriptCollection)
        {
            var equalityList = ColumnSpecs.Where(spec => { return !spec.Value.InsertValue; })
                .Select(spec =>
                {
                    return string.Format("[{0}] = {1}", spec.Key, SqlScripting.NullLiteral);
                }).ToList();

            if (!equalityList.Any())
                return;

           var commandString =  CreateUpdateStatementForDirtyRecordsSql(equalityList);
           dataScriptCollection.Add(commandString);
        }

        /// <summary>
        /// Each unique-key column gets a SET clause from its cached RandomValueSQL, and the update
        /// touches only rows still Dirty.
        /// </summary>
        private string CreateGibberishUpdateForDirtyRecords()
        {
            var gibberishList = ColumnSpecs.Where(spec => { return IsUniqueKeyColumn(spec.Key); })
                .Select(spec =>
                {
                    return string.Format("[{0}] = {1}", spec.Key, spec.Value.RandomValueSQL);
                });

            return CreateUpdateStatementForDirtyRecordsSql(gibberishList);
        }

        /// <summary>
        /// All Dirty-row scripts share this form, for example UPDATE [T] SET [a] = NULL,[b] = NULL
        /// WHERE [_cs_dbv_state] = 1.
        /// </summary>
        private string CreateUpdateStatementForDirtyRecordsSql(IEnumerable<string> columnList)
	    {
	        var combined = string.Join(",", columnList);

	        var updateSql = string.Format(
	            @"UPDATE [{0}] SET {3} WHERE [{1}] = {2}",
	            TableData.TableName,
	            RecordStateColumnName,
	            (int)RecordState.Dirty,
	            combined
	            );
	        return updateSql;
	    }

        /// <summary>
        /// A default applies only when the record itself does not name the column. The name match
        /// ignores case, as column names do.
        /// </summary>
        private void AddDefaultValues(Table table, List<string> columns, IList<ColumnValue> insertColumns, IList<ColumnValue> updateOnInstallColumns, IList<ColumnValue> updateColumns)
        {
            foreach (var defaultColumn in TableData.Defaults)
            {
                if (!columns.Contains(defaultColumn.Key, StringComparer.OrdinalIgnoreCase))
                {
                    AddDefaultValue(table, insertColumns, updateOnInstallColumns, updateColumns, defaultColumn);
                }
            }
        }

        /// <summary>
        /// Defaults use the same spec routing as record values but are never added as conditions,
        /// so a default cannot stand in for a missing primary key.
        /// </summary>
        private void AddDefaultValue(Table table, IList<ColumnValue> insertColumns, IList<ColumnValue> updateOnInsertColumns, IList<ColumnValue> updateColumns, TableDataDefault defaultColumn)
        {
            var columnValue = CreateColumnValue(defaultColumn);
            var columnSpec = GetOrCreateColumnSpec(table, defaultColumn.Key);
            if (columnSpec.InsertValue)
            {
                insertColumns.Add(columnValue);
            }
            if (columnSpec.UpdateValueOnInsert)
            {
                updateOnInsertColumns.Add(columnValue);
            }
            if (columnSpec.UpdateValue)
            {
                updateColumns.Add(columnValue);
            }
        }

        /// <summary>
        /// The default's name and value are encoded into identifier and literal form before they
        /// join the column lists.
        /// </summary>
        private static ColumnValue CreateColumnValue(TableDataDefault defaultColumn)
        {
            var encodedKey = SqlHelpers.EncodeToDelimitedIdentifierPart(defaultColumn.Key);
			var encodedValue = RecordHelpers.TranscodeValueToSqlLiteral(defaultColumn.Value);
			return new ColumnValue(encodedKey, encodedValue);
        }

        /// <summary>
        /// Matches the row by primary key and sets its state to 2 (Verified), so the Dirty-row
        /// delete spares it. Keys not found in the table match nothing here and are inserted later.
        /// </summary>
        private string CreateVerificationScript(IEnumerable<ColumnValue> conditions)
        {
            var columnEqualityList = ToSearchConditionListSql(conditions);
            return string.Format(@"UPDATE [{0}] SET [{1}] = {2} WHERE {3}", TableData.TableName, RecordStateColumnName, (int)RecordState.Verified, columnEqualityList);
        }

        /// <summary>
        /// Only rows still at 1 are removed. Rows outside the where clause start at 0, verified
        /// rows hold 2, and rows inserted by this import are written with 3.
        /// </summary>
        public string CreateDeleteScript()
        {
            var sqlStatements = new StringBuilder();
            sqlStatements.AppendFormat(
                    @"DELETE FROM [{0}] WHERE [{1}] = {2}",
                    TableData.TableName,
                    RecordStateColumnName,
                    (int)RecordState.Dirty);

            return sqlStatements.ToString();
        }

        /// <summary>
        /// When identity insert is required, the enable and disable statements from SqlScripting
        /// sit with the INSERT inside the BEGIN/END block, so they run only when the insert does.
        /// </summary>
        private string CreateInsertScript(IEnumerable<ColumnValue> columns, IEnumerable<ColumnValue> conditions)
        {
            var insertIntoStatement = CreateInsertStatement(columns);
            if (TableData.RequiresIdentityInsert)
            {
                var identityOnStatement = SqlScripting.EnableAutoIncrementInsert(TableData.TableName);
                var identityOffStatement = SqlScripting.DisableAutoIncrementInsert(TableData.TableName);
                insertIntoStatement = identityOnStatement + " " + insertIntoStatement + " " + identityOffStatement;
            }

            var columnEqualityList = ToSearchConditionListSql(conditions);
            insertIntoStatement = string.Format(@"
                    IF NOT EXISTS
                    (
                        SELECT 1
                        FROM [{0}]
                        WHERE {1}
                    )
                    BEGIN
                        {2}
                    END
            ", TableData.TableName, columnEqualityList, insertIntoStatement);

            return insertIntoStatement;
        }

        /// <summary>
        /// In Upgrade, the added condition state = 3 limits install-only columns to rows this
        /// import inserted, so existing rows keep their values. In Install, only the key is
        /// matched, so existing rows get these values too.
        /// </summary>
        private string CreateUpdateOnInsertScript(IEnumerable<ColumnValue> columns, IEnumerable<ColumnValue> conditions)
        {
            if (Mode == ImportMode.Upgrade)
            {
                ColumnValue insertedState = CreateRecordStateValue(RecordState.Inserted);
                conditions = conditions.Concat(new[] { insertedState });
            }
            return CreateUpdateStatement(columns, conditions);
        }

        private string CreateUpdateScript(IEnumerable<ColumnValue> columns, IEnumerable<ColumnValue> conditions)
        {
            return CreateUpdateStatement(columns, conditions);
        }

        private string CreateInsertStatement(IEnumerable<ColumnValue> columns)
        {
            var columnList = columns.ToList();
            var columnIdentifiers = ToIdentifierListSql(columnList);
            var columnValues = ToLiteralValueListSql(columnList);
            return string.Format(@"INSERT INTO [{0}] ({1}) VALUES ({2})", TableData.TableName, columnIdentifiers, columnValues);
        }

        private string CreateUpdateStatement(IEnumerable<ColumnValue> columns, IEnumerable<ColumnValue> conditions)
        {
            var columnEqualityList = ToSetExpressionListSql(columns);
            var columnList = ToSearchConditionListSql(conditions);
            return string.Format(@"UPDATE [{0}] SET {1} WHERE {2}", TableData.TableName, columnEqualityList, columnList);
        }

        private static string ToLiteralValueListSql(IEnumerable<ColumnValue> columns)
        {
            var array = columns.Select(v => v.LiteralValue).ToArray();
            return string.Join(", ", array);
        }

        private static string ToIdentifierListSql(IEnumerable<ColumnValue> columns)
        {
            var array = columns.Select(v => v.Identifier).ToArray();
            return string.Join(", ", array);
        }

        private static string ToSetExpressionListSql(IEnumerable<ColumnValue> columns)
        {
            var array = columns.Select(c => c.ToSetExpression()).ToArray();
            return string.Join(", ", array);
        }

        /// <summary>
        /// Predicates are joined with AND, so a composite key matches only when all its columns
        /// match.
        /// </summary>
        private static string ToSearchConditionListSql(IEnumerable<ColumnValue> columns)
        {
            var array = columns.Select(v => v.ToEqualityPredicate()).ToArray();
            return string.Join(" AND ", array);
        }

        /// <summary>
        /// Specs are cached by name ignoring case, so 'Id' and 'ID' share one entry, computed from
        /// whichever spelling came first.
        /// </summary>
        private ColumnSpec GetOrCreateColumnSpec(Table table, string name)
        {
            if (!ColumnSpecs.ContainsKey(name))
            {
                ColumnSpecs[name] = CreateColumnSpec(table, name);
            }
            return ColumnSpecs[name];
        }

        /// <summary>
        /// RandomValueSQL is built only for unique-key columns and left empty for the rest.
        /// </summary>
        private ColumnSpec CreateColumnSpec(Table table, string name)
        {
            return new ColumnSpec
            {
                InsertValue = IsInsertColumn(table, name),
                UniqueColumn = IsUniqueKeyColumn(name),
                UpdateValueOnInsert = IsUpdateOnInsertColumn(table, name),
                UpdateValue = IsUpdateColumn(table, name),
                ConditionalValue = IsSearchCondition(table, name),
                RandomValueSQL = IsUniqueKeyColumn(name) ? GetRandomValueStatement(table, name) : ""
            };
        }

        private string GetRandomValueStatement(Table table, string name)
        {
            var column = table.GetColumnByName(name);

            return SqlScripting.BuildRandomDataStatement(column);
        }

        /// <summary>
        /// Non-nullable columns must be in the INSERT. Nullable ones are included only when they
        /// belong to a unique key.
        /// </summary>
        private bool IsInsertColumn(Table table, string column)
        {
            var c = table.GetColumnByName(column);
            if (!c.IsNullable)
                return true;

            return IsUniqueKeyColumn(column);
        }

        /// <summary>
        /// Non-key columns listed in InstallOnlyColumns are written only by the update-on-insert
        /// script.
        /// </summary>
        private bool IsUpdateOnInsertColumn(Table table, string column)
        {
            if (!IsUpdatableColumn(table, column))
            {
                return false;
            }

            return TableData.InstallOnlyColumns.Contains(column);
        }

        /// <summary>
        /// Non-key columns not listed as install-only are written by the regular update, so every
        /// non-key column lands in exactly one of the two.
        /// </summary>
        private bool IsUpdateColumn(Table table, string column)
        {
            if (!IsUpdatableColumn(table, column))
            {
                return false;
            }

            return !IsInstallOnlyColumn(column);
        }

        private bool IsUpdatableColumn(Table table, string columnName)
        {
            var column = table.GetColumnByName(columnName);
            if (column.IsPrimaryKey)
                return false;

            return true;
        }

        private bool IsInstallOnlyColumn(string column)
        {
            return TableData.InstallOnlyColumns.Contains(column);
        }

        /// <summary>
        /// Primary-key columns, and only those, identify the row in WHERE clauses.
        /// </summary>
        private bool IsSearchCondition(Table table, string columnName)
        {
            var column = table.GetColumnByName(columnName);
            return column.IsPrimaryKey;
        }

        /// <summary>
        /// For example, Inserted becomes a value of literal 3 for the state column, formatted with
        /// the invariant culture.
        /// </summary>
        private static ColumnValue CreateRecordStateValue(RecordState state)
        {
            var name = SqlHelpers.EncodeToDelimitedIdentifierPart(RecordStateColumnName);
            var value = ((int)state).ToString(CultureInfo.InvariantCulture);
            return new ColumnValue(name, value);
        }

        private void TraceTableDeltaCountDebug(string table, int deltas)
        {
            Embed.Into("#TableName# (#Deltas# deltas)")
                .Value("TableName", table)
                .Value("Deltas", deltas)
                .Emit(Tracer.Debug);
        }

        private void TraceDeltasRemainingDebug(int deltas)
        {
            Embed.Into("#Deltas# deltas remaining)")
                .Value("Deltas", deltas)
                .Emit(Tracer.Debug);
        }

        private static InvalidOperationException NewMissingPrimaryKeyColumnsException(string table)
        {
            var exception = new InvalidOperationException(@"Encountered table with no primary keys.");
            exception.Data["Table"] = table;
            return exception;
        }

        private TableDataDeltaScript m_DeltaScript;

        private IEnumerable<UniqueKey> m_UniqueKeys;

        /// <summary>
        /// Progress counter for one TryImport call, shared by every stage in that call.
        /// </summary>
        private sealed class Status
        {
            public Status(Tracer tracer, int total, bool skipOverFailures = false)
            {
                Tracer = tracer;
                Total = total;
                SkipOverFailures = skipOverFailures;
            }

            public bool SkipOverFailures { get; private set; }

            private Tracer Tracer
            {
                get;
                set;
            }

            private int Total
            {
                get;
                set;
            }

            public int Executed
            {
                get { return m_Executed; }
                set
                {
                    m_Executed = value;
                    // Logs once at least 1000 statements have run since the last log. With batches
                    // of 1, 2, 4 and then 8, the first log comes at 1007, and the next threshold
                    // counts from 1007.
                    if (m_Executed - LastNotification >= StatusInterval)
                    {
                        Notify(Total, Executed);
                        LastNotification = Executed;
                    }
                }
            }

            private int LastNotification
            {
                get;
                set;
            }

            private void Notify(int total, int executed)
            {
                // For example, 1007 of 4000 is shown with the current culture's percent format, as
                // 25.18% in en-US.
                var percentage = ((double)executed / total);
                Embed.Into("Executed #Count# (#Percentage#) deltas.")
                    .Value("Count", executed)
                    .Value("Percentage", percentage.ToString("P"))
                    .Emit(Tracer.Debug);
            }

            private int m_Executed;
            private const int StatusInterval = 1000;
        }

        /// <summary>
        /// Routing flags for one column name, computed once and cached in ColumnSpecs.
        /// </summary>
        private class ColumnSpec
        {
            public bool InsertValue;
            public bool UniqueColumn;
            public bool UpdateValueOnInsert;
            public bool UpdateValue;
            public bool ConditionalValue;
            public string RandomValueSQL;
        }

        private readonly IDictionary<string, ColumnSpec> ColumnSpecs = new Dictionary<string, ColumnSpec>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Temporary column added by Prepare and dropped by Cleanup. Every state-based statement
        /// names it.
        /// </summary>
        private const string RecordStateColumnName = "_cs_dbv_state";
        /// <summary>
        /// Upper bound for the doubling batch size in ExecuteStatements.
        /// </summary>
        private const int MaxBatchSize = 8;

        /// <summary>
        /// Values stored in the state column: 0 outside scope, 1 pending deletion, 2 kept, 3
        /// inserted and 4 updated by this import.
        /// </summary>
        private enum RecordState
        {
            Default = 0,
            Dirty = 1,
            Verified = 2,
            Inserted = 3,
            Updated = 4,
        }
    }
}
