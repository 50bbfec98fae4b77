// Stand-in for SQL Server (a server these machines cannot have): the catalog and rows of one
// database, kept in memory and saved as a JSON file per database under the folder that a
// connection's Server names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrareRio.StandIns.SqlServer
{
    internal sealed class DatabaseModel
    {
        public string Name { get; set; }

        public List<TableModel> Tables { get; set; } = new List<TableModel>();

        /// <summary>Views, procedures, functions, synonyms and triggers, with their definitions.</summary>
        public List<ModuleModel> Modules { get; set; } = new List<ModuleModel>();

        public int NextObjectNumber { get; set; } = 1;

        public TableModel FindTable(string name)
        {
            // A name with a dot falls back to the part after its last dot, so a table is found
            // whatever schema or database prefix is given, while SQL Server keeps tables of
            // different schemas apart.
            return Tables.FirstOrDefault(t => Names.Same(t.Name, name))
                ?? (name.Contains('.') ? FindTable(name.Substring(name.LastIndexOf('.') + 1)) : null);
        }

        public ModuleModel FindModule(string name, string kind = null)
        {
            return Modules.FirstOrDefault(m => Names.Same(m.Name, name) && (kind == null || m.Kind == kind))
                ?? (name.Contains('.') ? FindModule(name.Substring(name.LastIndexOf('.') + 1), kind) : null);
        }

        public bool ObjectExists(string name)
        {
            // Named column defaults are not checked here, whereas in SQL Server a default
            // constraint's name is a schema object like a key or check constraint.
            return FindTable(name) != null || FindModule(name) != null
                || Tables.Any(t => t.Constraints.Any(c => Names.Same(c.Name, name)));
        }

        public string NewObjectName(string prefix, string table)
        {
            return $"{prefix}__{table}__{NextObjectNumber++:X8}";
        }
    }

    internal sealed class TableModel
    {
        public string Name { get; set; }

        public List<ColumnModel> Columns { get; set; } = new List<ColumnModel>();

        public List<ConstraintModel> Constraints { get; set; } = new List<ConstraintModel>();

        public List<IndexModel> Indexes { get; set; } = new List<IndexModel>();

        /// <summary>The last identity value handed out, null before the first.</summary>
        public long? LastIdentity { get; set; }

        /// <summary>Rows as invariant text, as they are saved; Rows holds them typed while loaded.</summary>
        public List<string[]> StoredRows { get; set; } = new List<string[]>();

        [JsonIgnore]
        public List<object[]> Rows { get; set; } = new List<object[]>();

        public int ColumnIndex(string name)
        {
            return Columns.FindIndex(c => Names.Same(c.Name, name));
        }

        public ConstraintModel PrimaryKey => Constraints.FirstOrDefault(c => c.Kind == ConstraintKinds.PrimaryKey);
    }

    internal sealed class ColumnModel
    {
        public string Name { get; set; }

        /// <summary>The SQL type name in lower case, such as nvarchar.</summary>
        public string Type { get; set; }

        /// <summary>Declared length; -1 for max, 0 when the type has none.</summary>
        public int Length { get; set; }

        public int Precision { get; set; }

        public int Scale { get; set; }

        public bool Nullable { get; set; } = true;

        public bool Identity { get; set; }

        public long IdentitySeed { get; set; } = 1;

        public long IdentityIncrement { get; set; } = 1;

        public string DefaultName { get; set; }

        /// <summary>The default's expression as written, such as ((0)) or (getdate()).</summary>
        public string Default { get; set; }
    }

    internal static class ConstraintKinds
    {
        public const string PrimaryKey = "PRIMARY KEY";
        public const string Unique = "UNIQUE";
        public const string ForeignKey = "FOREIGN KEY";
        public const string Check = "CHECK";
    }

    internal sealed class ConstraintModel
    {
        public string Name { get; set; }

        public string Kind { get; set; }

        public List<string> Columns { get; set; } = new List<string>();

        public string ReferencedTable { get; set; }

        public List<string> ReferencedColumns { get; set; } = new List<string>();

        /// <summary>The check condition as written.</summary>
        public string Definition { get; set; }

        public bool Clustered { get; set; }

        /// <summary>False once disabled or added WITH NOCHECK (not trusted).</summary>
        public bool Enabled { get; set; } = true;
    }

    internal sealed class IndexModel
    {
        public string Name { get; set; }

        public List<string> Columns { get; set; } = new List<string>();

        public bool Unique { get; set; }

        public bool Clustered { get; set; }

        public bool Enabled { get; set; } = true;
    }

    internal static class ModuleKinds
    {
        public const string View = "VIEW";
        public const string Procedure = "PROCEDURE";
        public const string Function = "FUNCTION";
        public const string Synonym = "SYNONYM";
        public const string Trigger = "TRIGGER";
    }

    internal sealed class ModuleModel
    {
        public string Name { get; set; }

        public string Kind { get; set; }

        /// <summary>The CREATE statement as it was sent.</summary>
        public string Definition { get; set; }

        /// <summary>The table of a trigger.</summary>
        public string Table { get; set; }

        public bool Enabled { get; set; } = true;
    }

    internal static class Names
    {
        public static bool Same(string a, string b)
        {
            // Names always compare without regard to case here, while in SQL Server that depends
            // on the collation.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The folder a connection's Server names: one file per database, master being the folder.</summary>
    internal sealed class ServerFolder
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public ServerFolder(string path)
        {
            Path = System.IO.Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        }

        public string Path { get; }

        private string FileOf(string database)
        {
            return System.IO.Path.Combine(Path, database.ToLowerInvariant() + ".db.json");
        }

        public bool Exists(string database)
        {
            return File.Exists(FileOf(database));
        }

        /// <summary>A stable number for an existing database, as DB_ID gives; master is 1.</summary>
        public int? DatabaseId(string database)
        {
            if (Names.Same(database, "master")) return 1;
            if (!Exists(database)) return null;
            // Ids follow the sorted order of the files, so creating or dropping another database
            // can change an existing one's id, while SQL Server gives a database its id when it is
            // created and keeps it.
            var names = Directory.GetFiles(Path, "*.db.json").Select(f => System.IO.Path.GetFileName(f)).OrderBy(f => f, StringComparer.Ordinal).ToList();
            return 5 + names.IndexOf(System.IO.Path.GetFileName(FileOf(database)));
        }

        public DatabaseModel Load(string database)
        {
            if (!Exists(database))
                throw SqlErrors.Create(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            var model = JsonSerializer.Deserialize<DatabaseModel>(File.ReadAllText(FileOf(database)), JsonOptions);
            foreach (TableModel table in model.Tables)
                table.Rows = table.StoredRows.Select(row => row.Select((text, i) => SqlValues.FromText(text, table.Columns[i])).ToArray()).ToList();
            return model;
        }

        public void Save(DatabaseModel model)
        {
            foreach (TableModel table in model.Tables)
                table.StoredRows = table.Rows.Select(row => row.Select(SqlValues.ToText).ToArray()).ToList();
            Directory.CreateDirectory(Path);
            File.WriteAllText(FileOf(model.Name), JsonSerializer.Serialize(model, JsonOptions));
        }

        public void Create(string database)
        {
            if (Exists(database) || Names.Same(database, "master"))
                throw SqlErrors.Create(1801, $"Database '{database}' already exists. Choose a different database name.");
            Save(new DatabaseModel { Name = database });
        }

        public void Drop(string database)
        {
            if (!Exists(database))
                throw SqlErrors.Create(3701, $"Cannot drop the database '{database}', because it does not exist or you do not have permission.");
            File.Delete(FileOf(database));
        }
    }
}
