// Stand-in for the maker's data access library (BrareRio.DataAccess.Schema and .QueryModel): the
// catalog of a database as the library reads it, taken from the SQL Server stand-in through the
// connection's data service, so that a schema read inside a transaction sees that transaction.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using BrareRio.StandIns.SqlServer;

namespace BrareRio.DataAccess.Schema
{
    public static class DataSourceSchemaFactory
    {
        public static DataSourceSchema GetSchemaUsingDataService(DbConnectionInfo connectionInfo, DataService dataService)
        {
            return new DataSourceSchema(connectionInfo, dataService);
        }
    }

    public sealed class DataSourceSchema
    {
        private readonly DataService m_DataService;

        internal DataSourceSchema(DbConnectionInfo connectionInfo, DataService dataService)
        {
            m_DataService = dataService;
            DataSourceVersion = new DataSourceVersion(connectionInfo.DatabaseType);
        }

        public DataSourceVersion DataSourceVersion { get; }

        private DatabaseModel Model => m_DataService.Session.ReadModel();

        public bool TableExists(string name) => Model.FindTable(name) != null;

        public IEnumerable<Table> FindAllTables()
        {
            DatabaseModel model = Model;
            return model.Tables.Select(t => new Table(this, t)).ToList();
        }

        /// <summary>A table, or a view as a table of type View; null when there is neither.</summary>
        public Table GetTableByName(string name)
        {
            DatabaseModel model = Model;
            TableModel table = model.FindTable(name);
            if (table != null) return new Table(this, table);
            ModuleModel view = model.FindModule(name, ModuleKinds.View);
            return view == null ? null : GetViewByName(view.Name);
        }

        public IEnumerable<string> GetViewNames() => ModuleNames(ModuleKinds.View);

        /// <summary>A view with the columns that its query gives.</summary>
        public Table GetViewByName(string name)
        {
            ModuleModel view = Model.FindModule(name, ModuleKinds.View);
            if (view == null) return null;
            // Only each column's name and SQL type come from this empty query, so length,
            // nullability and identity keep the model's defaults, whereas SQL Server's catalog
            // records those for a view's columns too.
            System.Data.DataTable shape = m_DataService.GetDataTable($"SELECT * FROM {DataUtil.Bracket(view.Name)} WHERE 1 = 0");
            var columns = shape.Columns.Cast<System.Data.DataColumn>().Select(c => new ColumnModel
            {
                Name = c.ColumnName,
                Type = (string)c.ExtendedProperties[StandInDataReader.SqlTypeKey]
            });
            return new Table(this, new TableModel { Name = view.Name, Columns = columns.ToList() }, view.Definition);
        }

        public IEnumerable<string> GetProcedureNames() => ModuleNames(ModuleKinds.Procedure);

        public Procedure GetProcedureByName(string name) => Module(name, ModuleKinds.Procedure, m => new Procedure(m.Name, m.Definition));

        public IEnumerable<string> GetFunctionNames() => ModuleNames(ModuleKinds.Function);

        public Function GetFunctionByName(string name) => Module(name, ModuleKinds.Function, m => new Function(m.Name, m.Definition));

        public IEnumerable<string> FindSynonymNames() => ModuleNames(ModuleKinds.Synonym);

        public IEnumerable<Synonym> FindSynonyms() =>
            Model.Modules.Where(m => m.Kind == ModuleKinds.Synonym).Select(m => new Synonym(m.Name, m.Definition)).ToList();

        public IEnumerable<Trigger> FindTriggers() =>
            Model.Modules.Where(m => m.Kind == ModuleKinds.Trigger).Select(m => new Trigger(m.Name, m.Table, m.Enabled)).ToList();

        public IEnumerable<UniqueKey> FindUniqueKeys() => Constraints(ConstraintKinds.Unique, null).Cast<UniqueKey>().ToList();

        public IEnumerable<UniqueKey> GetUniqueKeysByTableName(string table) => Constraints(ConstraintKinds.Unique, table).Cast<UniqueKey>().ToList();

        public IEnumerable<ForeignKey> FindForeignKeys() => Constraints(ConstraintKinds.ForeignKey, null).Cast<ForeignKey>().ToList();

        public IEnumerable<Check> FindChecks() => Constraints(ConstraintKinds.Check, null).Cast<Check>().ToList();

        public IEnumerable<Index> FindIndexes() => Indexes(null);

        public IEnumerable<Index> GetIndexesByTableName(string table) => Indexes(table);

        public int NonQueryExec(string sql) => m_DataService.ExecuteNonQuery(sql);

        /// <summary>Inserts one row; the values go to the server as parameters.</summary>
        public int Insert(string table, OrderedDictionary data)
        {
            var columns = new List<string>();
            var parameters = new Dictionary<string, object>();
            foreach (System.Collections.DictionaryEntry entry in data)
            {
                columns.Add(DataUtil.Bracket((string)entry.Key));
                parameters["@p" + parameters.Count] = entry.Value;
            }
            string sql = $"INSERT INTO {DataUtil.Bracket(table)} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", parameters.Keys)})";
            return m_DataService.ExecuteNonQuery(sql, parameters);
        }

        private IEnumerable<string> ModuleNames(string kind) =>
            Model.Modules.Where(m => m.Kind == kind).Select(m => m.Name).ToList();

        private T Module<T>(string name, string kind, Func<ModuleModel, T> create) where T : class
        {
            ModuleModel module = Model.FindModule(name, kind);
            return module == null ? null : create(module);
        }

        private IEnumerable<Constraint> Constraints(string kind, string tableName)
        {
            return Model.Tables.Where(t => tableName == null || Names.Same(t.Name, tableName))
                .SelectMany(t => t.Constraints.Where(c => c.Kind == kind).Select(c => Constraint.Create(t, c)))
                .ToList();
        }

        private IEnumerable<Index> Indexes(string tableName)
        {
            return Model.Tables.Where(t => tableName == null || Names.Same(t.Name, tableName))
                .SelectMany(t => t.Indexes.Select(i => new Index(i.Name, t.Name, i.Enabled)))
                .ToList();
        }
    }

    public abstract class DatabaseObjectCore
    {
        protected DatabaseObjectCore(string name, DbObjectType type, string definition)
        {
            Name = name;
            Type = type;
            Definition = definition;
        }

        public string Name { get; }

        public DbObjectType Type { get; }

        /// <summary>The CREATE statement of a view, procedure, function or synonym.</summary>
        public string Definition { get; }
    }

    public sealed class Procedure : DatabaseObjectCore
    {
        internal Procedure(string name, string definition) : base(name, DbObjectType.Procedure, definition)
        {
        }
    }

    public sealed class Function : DatabaseObjectCore
    {
        internal Function(string name, string definition) : base(name, DbObjectType.Function, definition)
        {
        }
    }

    public sealed class Synonym : DatabaseObjectCore
    {
        internal Synonym(string name, string definition) : base(name, DbObjectType.Synonym, definition)
        {
        }
    }

    /// <summary>A table, or a view (Type View, with its definition).</summary>
    public sealed class Table : DatabaseObjectCore
    {
        private readonly List<Column> m_Columns;

        internal Table(DataSourceSchema schema, TableModel table, string viewDefinition = null)
            : base(table.Name, viewDefinition == null ? DbObjectType.Table : DbObjectType.View, viewDefinition)
        {
            PrimaryKeyColumnNames = table.PrimaryKey?.Columns.ToArray() ?? new string[0];
            m_Columns = table.Columns.Select(c => new Column(schema, c, PrimaryKeyColumnNames.Any(k => Names.Same(k, c.Name)))).ToList();
            HasAutoIncrementingColumn = table.Columns.Any(c => c.Identity);
        }

        public IList<Column> Columns => m_Columns;

        public string[] PrimaryKeyColumnNames { get; }

        public bool HasAutoIncrementingColumn { get; }

        public Column GetColumnByName(string name) => m_Columns.FirstOrDefault(c => Names.Same(c.Name, name));
    }

    public enum ColumnDefaultType { None, Value, Expression }

    public sealed class ColumnDefault
    {
        internal ColumnDefault(ColumnDefaultType type, string value)
        {
            Type = type;
            Value = value;
        }

        public ColumnDefaultType Type { get; }

        /// <summary>The default without its parentheses and quotes: ((0)) gives 0, (N'a') gives a.</summary>
        public string Value { get; }
    }

    public sealed class Column
    {
        private readonly ColumnModel m_Column;

        internal Column(DataSourceSchema schema, ColumnModel column, bool isPrimaryKey)
        {
            DataSourceSchema = schema;
            m_Column = column;
            IsPrimaryKey = isPrimaryKey;
        }

        public DataSourceSchema DataSourceSchema { get; }

        public string Name => m_Column.Name;

        /// <summary>The SQL type name, such as nvarchar.</summary>
        public string DatabaseDataType => m_Column.Type;

        public Type DataType => SqlValues.ClrType(m_Column.Type);

        public long Length => m_Column.Length;

        public bool IsNullable => m_Column.Nullable;

        public bool IsPrimaryKey { get; }

        public bool IsBooleanData => Is("bit");

        public bool IsCharacterData => Is("char", "varchar", "nchar", "nvarchar", "text", "ntext", "xml");

        public bool IsCurrencyData => Is("money", "smallmoney");

        public bool IsDateTimeData => Is("datetime", "datetime2", "date", "smalldatetime", "time", "datetimeoffset");

        public bool IsIntegerData => Is("int", "bigint", "smallint", "tinyint");

        public bool IsFixedPointNumericData => Is("decimal", "numeric");

        public bool IsNumericData => Is("float", "real");

        public bool IsUniqueIdentifierData => Is("uniqueidentifier");

        public bool IsBinaryData => Is("binary", "varbinary", "image", "timestamp", "rowversion");

        private bool Is(params string[] types) => types.Contains(m_Column.Type);

        public ColumnDefault GetColumnDefault()
        {
            string text = m_Column.Default;
            if (text == null) return new ColumnDefault(ColumnDefaultType.None, null);
            while (text.Length > 1 && text[0] == '(' && text[text.Length - 1] == ')' && Balanced(text.Substring(1, text.Length - 2)))
                text = text.Substring(1, text.Length - 2).Trim();
            if (text.StartsWith("N'") && text.EndsWith("'")) text = text.Substring(1);
            if (text.Length > 1 && text[0] == '\'' && text[text.Length - 1] == '\'')
                return new ColumnDefault(ColumnDefaultType.Value, text.Substring(1, text.Length - 2).Replace("''", "'"));
            bool number = decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            return new ColumnDefault(number || text.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? ColumnDefaultType.Value : ColumnDefaultType.Expression, text);
        }

        private static bool Balanced(string text)
        {
            int depth = 0;
            foreach (char c in text)
            {
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                if (depth < 0) return false;
            }
            return depth == 0;
        }

        /// <summary>Turns a value into a SQL literal for this column's type; null gives NULL.</summary>
        public string DataFormat(string value)
        {
            if (value == null) return "NULL";
            if (IsBooleanData)
            {
                if (bool.TryParse(value, out bool flag)) return flag ? "1" : "0";
                return value;
            }
            if (IsIntegerData || IsFixedPointNumericData || IsNumericData || IsCurrencyData) return value;
            string quoted = "'" + value.Replace("'", "''") + "'";
            return Is("nchar", "nvarchar", "ntext") ? "N" + quoted : quoted;
        }

        public override string ToString() => DataUtil.Bracket(Name);
    }

    public interface IDisableable
    {
        bool Enabled { get; }
    }

    public abstract class Constraint
    {
        protected Constraint(string name, string tableName, bool enabled)
        {
            Name = name;
            TableName = tableName;
            Enabled = enabled;
        }

        public string Name { get; }

        public string TableName { get; }

        /// <summary>False when disabled or not trusted.</summary>
        public bool Enabled { get; }

        internal static Constraint Create(TableModel table, ConstraintModel constraint)
        {
            switch (constraint.Kind)
            {
                case ConstraintKinds.ForeignKey: return new ForeignKey(constraint.Name, table.Name, constraint.Enabled);
                case ConstraintKinds.Check: return new Check(constraint.Name, table.Name, constraint.Enabled);
                default:
                    return new UniqueKey(constraint.Name, table.Name, constraint.Enabled,
                        constraint.Columns.Select(c => new ConstraintColumn(c, true)).ToList());
            }
        }
    }

    public sealed class ConstraintColumn
    {
        internal ConstraintColumn(string columnName, bool key)
        {
            ColumnName = columnName;
            Key = key;
        }

        public string ColumnName { get; }

        /// <summary>True for a column of the key itself.</summary>
        public bool Key { get; }
    }

    public sealed class UniqueKey : Constraint, IDisableable
    {
        internal UniqueKey(string name, string tableName, bool enabled, IList<ConstraintColumn> columns) : base(name, tableName, enabled)
        {
            Columns = columns;
        }

        public IList<ConstraintColumn> Columns { get; }
    }

    public sealed class ForeignKey : Constraint, IDisableable
    {
        internal ForeignKey(string name, string tableName, bool enabled) : base(name, tableName, enabled)
        {
        }
    }

    public sealed class Check : Constraint, IDisableable
    {
        internal Check(string name, string tableName, bool enabled) : base(name, tableName, enabled)
        {
        }
    }

    public sealed class Index
    {
        internal Index(string name, string tableName, bool enabled)
        {
            Name = name;
            TableName = tableName;
            Enabled = enabled;
        }

        public string Name { get; }

        public string TableName { get; }

        public bool Enabled { get; }
    }

    public sealed class Trigger
    {
        internal Trigger(string name, string tableName, bool enabled)
        {
            Name = name;
            TableName = tableName;
            Enabled = enabled;
        }

        public string Name { get; }

        public string TableName { get; }

        public bool Enabled { get; }
    }
}

namespace BrareRio.DataAccess.QueryModel
{
    /// <summary>A SELECT built from expressions and aliases that the caller gives.</summary>
    public sealed class SelectStatement
    {
        public SelectStatement(DataSourceVersion version)
        {
            SelectClause = new SelectClause();
        }

        public SelectClause SelectClause { get; }

        public override string ToString() => "SELECT " + SelectClause;
    }

    public sealed class SelectClause
    {
        private readonly StringBuilder m_Items = new StringBuilder();

        public void AddParam(string expression, string alias)
        {
            if (m_Items.Length > 0) m_Items.Append(", ");
            m_Items.Append(expression).Append(" AS ").Append(DataUtil.Bracket(alias));
        }

        public override string ToString() => m_Items.ToString();
    }
}
