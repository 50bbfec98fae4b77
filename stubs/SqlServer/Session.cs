// Stand-in for SQL Server: one connection's session. It parses T-SQL with
// Microsoft.SqlServer.TransactSql.ScriptDom and carries out the statements that the library and
// the scripts it runs are written in, against the database files of a ServerFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace BrareRio.StandIns.SqlServer
{
    /// <summary>Named, typed columns and their rows: a table, a view or a query result.</summary>
    internal sealed class Rowset
    {
        /// <summary>The table's name or alias that qualified column references name.</summary>
        public string Name { get; set; }

        public List<string> Names { get; } = new List<string>();

        public List<string> Types { get; } = new List<string>();

        public List<object[]> Rows { get; set; } = new List<object[]>();

        /// <summary>In a join, the table or alias of each column; else empty, and Name stands for every column.</summary>
        public List<string> Qualifiers { get; } = new List<string>();

        public string QualifierOf(int column)
        {
            return Qualifiers.Count > 0 ? Qualifiers[column] : Name;
        }
    }

    internal sealed partial class Session
    {
        private DatabaseModel m_Database;
        private string m_Text;
        private string m_IdentityInsertTable;
        private IDictionary<string, object> m_Parameters = new Dictionary<string, object>();
        private Rowset m_Result;
        private int m_RowsAffected;
        private bool m_Changed;

        public Session(string server, string database)
        {
            Server = new ServerFolder(server);
            DatabaseName = string.IsNullOrEmpty(database) ? "master" : database;
        }

        public ServerFolder Server { get; }

        public string DatabaseName { get; }

        public bool InTransaction { get; private set; }

        private bool IsMaster => Names.Same(DatabaseName, "master");

        /// <summary>
        /// Any table lookup fails with error 208 while the session is in master, unlike SQL Server,
        /// where master can hold user tables.
        /// </summary>
        private DatabaseModel Db => m_Database ?? throw SqlErrors.Create(208, "Invalid object name: the master database holds no user objects.");

        /// <summary>The database as this session sees it: its open transaction's state, else the saved one.</summary>
        public DatabaseModel ReadModel()
        {
            if (InTransaction || m_Database != null) return m_Database ?? new DatabaseModel { Name = DatabaseName };
            return IsMaster ? new DatabaseModel { Name = DatabaseName } : Server.Load(DatabaseName);
        }

        public void BeginTransaction()
        {
            m_Database = IsMaster ? null : Server.Load(DatabaseName);
            InTransaction = true;
        }

        public void CommitTransaction()
        {
            if (m_Database != null) Server.Save(m_Database);
            m_Database = null;
            InTransaction = false;
        }

        public void RollbackTransaction()
        {
            m_Database = null;
            InTransaction = false;
        }

        /// <summary>
        /// Runs a batch. Outside a transaction each statement that succeeds is kept, as with
        /// autocommit; a statement that fails changes nothing and stops the batch.
        /// </summary>
        public int Execute(string sql, IDictionary<string, object> parameters, out Rowset result)
        {
            bool autocommit = !InTransaction;
            if (autocommit) m_Database = IsMaster ? null : Server.Load(DatabaseName);
            m_Parameters = parameters ?? new Dictionary<string, object>();
            m_Result = null;
            m_RowsAffected = 0;
            m_Changed = false;
            try
            {
                RunBatch(sql);
                result = m_Result;
                return m_RowsAffected;
            }
            finally
            {
                if (autocommit)
                {
                    if (m_Changed && m_Database != null && Server.Exists(DatabaseName)) Server.Save(m_Database);
                    m_Database = null;
                }
            }
        }

        private void RunBatch(string sql)
        {
            var parser = new TSql160Parser(true);
            var script = (TSqlScript)parser.Parse(new StringReader(sql), out IList<ParseError> errors);
            if (errors.Count > 0)
                throw SqlErrors.Create(102, $"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}");
            // GO separates batches in client tools only; the server refuses it.
            if (script.ScriptTokenStream.Any(token => token.TokenType == TSqlTokenType.Go))
                throw SqlErrors.Create(102, "Incorrect syntax near 'GO'.");
            string outerText = m_Text;
            m_Text = sql;
            try
            {
                foreach (TSqlBatch batch in script.Batches)
                    foreach (TSqlStatement statement in batch.Statements)
                        Exec(statement);
            }
            finally
            {
                m_Text = outerText;
            }
        }

        private string Text(TSqlFragment fragment)
        {
            return m_Text.Substring(fragment.StartOffset, fragment.FragmentLength);
        }

        private static string NameOf(SchemaObjectName name)
        {
            return name.BaseIdentifier.Value;
        }

        private static string NameOf(ColumnReferenceExpression column)
        {
            return column.MultiPartIdentifier.Identifiers.Last().Value;
        }

        private void Exec(TSqlStatement statement)
        {
            switch (statement)
            {
                case BeginEndBlockStatement block:
                    foreach (TSqlStatement inner in block.StatementList.Statements) Exec(inner);
                    break;
                case IfStatement test:
                    if (Test(test.Predicate, null) == true) Exec(test.ThenStatement);
                    else if (test.ElseStatement != null) Exec(test.ElseStatement);
                    break;
                case ExecuteStatement execute:
                    ExecuteProcedure(execute);
                    break;
                case CreateDatabaseStatement create:
                    Server.Create(create.DatabaseName.Value);
                    break;
                case DropDatabaseStatement drop:
                    foreach (Identifier database in drop.Databases)
                        if (!drop.IsIfExists || Server.Exists(database.Value)) Server.Drop(database.Value);
                    break;
                case AlterDatabaseStatement _:
                case PredicateSetStatement _:
                // PRINT sends no informational message to the client here, unlike SQL Server,
                // which returns the text to the caller.
                case PrintStatement _:
                    // Database and session options have no effect here.
                    break;
                case SetIdentityInsertStatement identityInsert:
                    // Setting IDENTITY_INSERT ON for a second table just moves the setting to that
                    // table, unlike SQL Server, which refuses while another table in the session
                    // still has it ON.
                    m_IdentityInsertTable = identityInsert.IsOn ? FindTable(identityInsert.Table).Name : null;
                    break;
                case SelectStatement select:
                    // Each SELECT replaces the earlier result, so a batch gives back only its last
                    // result set, unlike SQL Server, which returns every SELECT's rows as its own
                    // result set.
                    m_Result = Select(select.QueryExpression, null);
                    break;
                case InsertStatement insert:
                    Insert(insert.InsertSpecification);
                    break;
                case UpdateStatement update:
                    Update(update.UpdateSpecification);
                    break;
                case DeleteStatement delete:
                    Delete(delete.DeleteSpecification);
                    break;
                default:
                    ExecDefinition(statement);
                    m_Changed = true;
                    break;
            }
        }

        private void ExecuteProcedure(ExecuteStatement execute)
        {
            var procedure = execute.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference;
            string name = procedure?.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier.Value;
            // Only the first argument is used, and the inner batch still sees the outer
            // parameters, unlike SQL Server, where sp_executesql binds the further arguments as
            // the inner batch's parameters.
            if (Names.Same(name, "sp_executesql"))
            {
                // sp_executesql runs its first argument as a batch of its own.
                RunBatch(Convert.ToString(Eval(procedure.Parameters[0].ParameterValue, null)));
                return;
            }
            ModuleModel module = name == null ? null : m_Database?.FindModule(name, ModuleKinds.Procedure);
            if (module == null)
                throw SqlErrors.Create(2812, $"Could not find stored procedure '{name}'.");
            // The procedure's own statements run with no parameters passed from the EXEC
            // arguments, unlike SQL Server, which binds them to the procedure's declared
            // parameters.
            var body = (ProcedureStatementBody)ParseSingle(module.Definition, out string definition);
            string outerText = m_Text;
            m_Text = definition;
            try
            {
                foreach (TSqlStatement inner in body.StatementList.Statements) Exec(inner);
            }
            finally
            {
                m_Text = outerText;
            }
        }

        private static TSqlStatement ParseSingle(string sql, out string text)
        {
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
            if (errors.Count > 0)
                throw SqlErrors.Create(102, $"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}");
            text = sql;
            return script.Batches.SelectMany(b => b.Statements).First();
        }

        private TableModel FindTable(SchemaObjectName name)
        {
            return FindTable(NameOf(name));
        }

        private TableModel FindTable(string name)
        {
            return Db.FindTable(name) ?? throw SqlErrors.Create(208, $"Invalid object name '{name}'.");
        }

        private TableModel TargetTable(TableReference target)
        {
            if (target is NamedTableReference named) return FindTable(named.SchemaObject);
            throw SqlErrors.Create(4405, "Only a named table can be the target of a data statement here.");
        }

        private void Insert(InsertSpecification insert)
        {
            TableModel table = TargetTable(insert.Target);
            List<int> columns = insert.Columns.Count > 0
                ? insert.Columns.Select(c => ColumnIndexOf(table, NameOf(c))).ToList()
                : Enumerable.Range(0, table.Columns.Count).Where(i => !table.Columns[i].Identity).ToList();

            var sources = new List<object[]>();
            switch (insert.InsertSource)
            {
                case ValuesInsertSource values:
                    foreach (RowValue row in values.RowValues)
                        sources.Add(row.ColumnValues.Select(v => v is DefaultLiteral ? DefaultMarker : Eval(v, null)).ToArray());
                    break;
                case SelectInsertSource select:
                    sources.AddRange(Select(select.Select, null).Rows);
                    break;
                default:
                    throw SqlErrors.Create(40000, "This form of INSERT is not carried out here.");
            }

            int before = table.Rows.Count;
            long? identityBefore = table.LastIdentity;
            try
            {
                foreach (object[] source in sources)
                {
                    if (source.Length != columns.Count)
                        throw SqlErrors.Create(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
                    var row = new object[table.Columns.Count];
                    var given = new bool[table.Columns.Count];
                    for (int i = 0; i < columns.Count; i++)
                    {
                        if (source[i] == DefaultMarker) continue;
                        row[columns[i]] = source[i];
                        given[columns[i]] = true;
                    }
                    FillMissing(table, row, given);
                    CheckRow(table, row, table.Rows);
                    table.Rows.Add(row);
                }
            }
            catch
            {
                table.Rows.RemoveRange(before, table.Rows.Count - before);
                // Identity values drawn by a failed insert are handed back here, unlike SQL
                // Server, where a failed insert still uses them up and leaves a gap in the
                // sequence.
                table.LastIdentity = identityBefore;
                throw;
            }
            m_RowsAffected += sources.Count;
            m_Changed = true;
        }

        private static readonly object DefaultMarker = new object();

        private void FillMissing(TableModel table, object[] row, bool[] given)
        {
            bool identityInsert = Names.Same(m_IdentityInsertTable, table.Name);
            for (int i = 0; i < table.Columns.Count; i++)
            {
                ColumnModel column = table.Columns[i];
                if (column.Identity)
                {
                    if (given[i] && !identityInsert)
                        throw SqlErrors.Create(544, $"Cannot insert explicit value for identity column in table '{table.Name}' when IDENTITY_INSERT is set to OFF.");
                    if (!given[i] && identityInsert)
                        throw SqlErrors.Create(545, $"Explicit value must be specified for identity column in table '{table.Name}' either when IDENTITY_INSERT is set to ON or when a replication user is inserting into a NOT FOR REPLICATION identity column.");
                    if (given[i])
                    {
                        long value = Convert.ToInt64(SqlValues.Convert(row[i], "bigint"));
                        table.LastIdentity = table.LastIdentity == null ? value
                            : column.IdentityIncrement > 0 ? Math.Max(table.LastIdentity.Value, value) : Math.Min(table.LastIdentity.Value, value);
                    }
                    else
                    {
                        table.LastIdentity = table.LastIdentity == null ? column.IdentitySeed : table.LastIdentity + column.IdentityIncrement;
                        row[i] = table.LastIdentity.Value;
                    }
                }
                else if (!given[i] && column.Default != null)
                {
                    row[i] = EvalText(column.Default);
                }
                row[i] = SqlValues.ForColumn(row[i], column);
            }
        }

        private readonly Dictionary<string, ScalarExpression> m_DefaultExpressions = new Dictionary<string, ScalarExpression>();

        private object EvalText(string expression)
        {
            if (!m_DefaultExpressions.TryGetValue(expression, out ScalarExpression parsed))
            {
                var select = (SelectStatement)ParseSingle("SELECT " + expression, out _);
                parsed = ((SelectScalarExpression)((QuerySpecification)select.QueryExpression).SelectElements[0]).Expression;
                m_DefaultExpressions[expression] = parsed;
            }
            return Eval(parsed, null);
        }

        /// <summary>Refuses a NULL in a NOT NULL column and a duplicate in a primary key, unique key or enabled unique index.</summary>
        private void CheckRow(TableModel table, object[] row, IEnumerable<object[]> others)
        {
            for (int i = 0; i < table.Columns.Count; i++)
                if (row[i] == null && !table.Columns[i].Nullable)
                    throw SqlErrors.Create(515, $"Cannot insert the value NULL into column '{table.Columns[i].Name}', table '{DatabaseName}.dbo.{table.Name}'; column does not allow nulls.");

            foreach (ConstraintModel key in table.Constraints.Where(c => c.Kind == ConstraintKinds.PrimaryKey || c.Kind == ConstraintKinds.Unique))
                if (FindDuplicate(table, key.Columns, row, others) is string duplicate)
                    throw SqlErrors.Create(2627, $"Violation of {(key.Kind == ConstraintKinds.PrimaryKey ? "PRIMARY" : "UNIQUE")} KEY constraint '{key.Name}'. Cannot insert duplicate key in object 'dbo.{table.Name}'. The duplicate key value is ({duplicate}).");

            foreach (IndexModel index in table.Indexes.Where(x => x.Unique && x.Enabled))
                if (FindDuplicate(table, index.Columns, row, others) is string duplicate)
                    throw SqlErrors.Create(2601, $"Cannot insert duplicate key row in object 'dbo.{table.Name}' with unique index '{index.Name}'. The duplicate key value is ({duplicate}).");
        }

        private static string FindDuplicate(TableModel table, List<string> columns, object[] row, IEnumerable<object[]> others)
        {
            int[] indexes = columns.Select(table.ColumnIndex).ToArray();
            foreach (object[] other in others)
            {
                if (ReferenceEquals(other, row)) continue;
                if (indexes.All(i => SameKeyValue(other[i], row[i])))
                    return string.Join(", ", indexes.Select(i => SqlValues.ToDisplay(row[i]) ?? "<NULL>"));
            }
            return null;
        }

        private static bool SameKeyValue(object a, object b)
        {
            return a == null || b == null ? a == null && b == null : SqlValues.Compare(a, b) == 0;
        }

        private static void CheckUnique(TableModel table, string name, List<string> columns)
        {
            foreach (object[] row in table.Rows)
                if (FindDuplicate(table, columns, row, table.Rows) is string duplicate)
                    throw SqlErrors.Create(1505, $"The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for the object name 'dbo.{table.Name}' and the index name '{name}'. The duplicate key value is ({duplicate}).");
        }

        private int ColumnIndexOf(TableModel table, string name)
        {
            int index = table.ColumnIndex(name);
            if (index < 0) throw SqlErrors.Create(207, $"Invalid column name '{name}'.");
            return index;
        }

        private void Update(UpdateSpecification update)
        {
            TableModel table = TargetTable(update.Target);
            Rowset source = TableRowset(table);
            var assignments = update.SetClauses.Select(clause =>
            {
                if (!(clause is AssignmentSetClause assignment) || assignment.Column == null)
                    throw SqlErrors.Create(40000, "Only column assignments are carried out in UPDATE here.");
                int index = ColumnIndexOf(table, NameOf(assignment.Column));
                if (table.Columns[index].Identity)
                    throw SqlErrors.Create(8102, $"Cannot update identity column '{table.Columns[index].Name}'.");
                return (index, assignment.NewValue);
            }).ToList();

            var changes = new List<(int position, object[] row)>();
            for (int position = 0; position < table.Rows.Count; position++)
            {
                object[] old = table.Rows[position];
                var scope = new Scope(source, old, null);
                if (update.WhereClause != null && Test(update.WhereClause.SearchCondition, scope) != true) continue;
                var row = (object[])old.Clone();
                foreach (var (index, value) in assignments)
                    row[index] = SqlValues.ForColumn(Eval(value, scope), table.Columns[index]);
                changes.Add((position, row));
            }

            var originals = changes.Select(c => table.Rows[c.position]).ToList();
            foreach (var change in changes) table.Rows[change.position] = change.row;
            try
            {
                foreach (var change in changes) CheckRow(table, change.row, table.Rows);
            }
            catch
            {
                for (int i = 0; i < changes.Count; i++) table.Rows[changes[i].position] = originals[i];
                throw;
            }
            m_RowsAffected += changes.Count;
            m_Changed = true;
        }

        private void Delete(DeleteSpecification delete)
        {
            TableModel table = TargetTable(delete.Target);
            Rowset source = TableRowset(table);
            int removed = table.Rows.RemoveAll(row =>
                delete.WhereClause == null || Test(delete.WhereClause.SearchCondition, new Scope(source, row, null)) == true);
            m_RowsAffected += removed;
            m_Changed = true;
        }

        private static Rowset TableRowset(TableModel table)
        {
            var rowset = new Rowset { Name = table.Name, Rows = table.Rows };
            foreach (ColumnModel column in table.Columns)
            {
                rowset.Names.Add(column.Name);
                rowset.Types.Add(column.Type);
            }
            return rowset;
        }
    }
}
