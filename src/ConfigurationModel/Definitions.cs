using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BrareRio.DatabaseVersioning.Configuration
{
    /// <summary>
    /// A data source: Databases\&lt;name&gt;.xml in the application folder.
    /// </summary>
    public class DataSourceDefinition
    {
        public string Name { get; set; }

        public Settings Settings { get; set; } = new Settings();
    }

    /// <summary>
    /// Settings of a data source or of a component definition.
    /// </summary>
    public class Settings
    {
        public string DatabaseConfigFile { get; set; }

        public int CommandTimeout { get; set; }

        public string DatabaseVersionLogTableName { get; set; }

        [XmlArrayItem("Parameter")]
        public List<string> Parameters { get; set; } = new List<string>();

        public List<Variable> Variables { get; set; } = new List<Variable>();

        public List<Query> Queries { get; set; } = new List<Query>();

        public bool ExcludeTableSchema { get; set; }

        public bool DropObjects { get; set; }
    }

    /// <summary>
    /// What a component holds: Definitions\&lt;component&gt;.xml under the data source's folder.
    /// </summary>
    public class ComponentDefinition
    {
        public List<Pattern> Tables { get; set; } = new List<Pattern>();

        [XmlArrayItem("View")]
        public List<DatabaseObject> Views { get; set; } = new List<DatabaseObject>();

        [XmlArrayItem("Procedure")]
        public List<DatabaseObject> Procedures { get; set; } = new List<DatabaseObject>();

        [XmlArrayItem("Function")]
        public List<DatabaseObject> Functions { get; set; } = new List<DatabaseObject>();

        [XmlArrayItem("Synonym")]
        public List<DatabaseObject> Synonyms { get; set; } = new List<DatabaseObject>();

        public Settings Settings { get; set; } = new Settings();

        public ExportOptions ExportOptions { get; set; }
    }

    public class ExportOptions
    {
        public FolderGroup FolderGroup { get; set; }
    }

    /// <summary>
    /// Tables whose data is exported as one file per value of a column, in a folder of this name.
    /// </summary>
    public class FolderGroup
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string ColumnName { get; set; }

        public List<TableIdentifier> TableIdentifiers { get; set; } = new List<TableIdentifier>();
    }

    public class TableIdentifier
    {
        [XmlAttribute]
        public string Name { get; set; }

        public string SplitValueRetrievalSql { get; set; }
    }

    /// <summary>
    /// Settings for the tables whose names match the expression ("*", "x*", "*x", "*x*" or a name).
    /// </summary>
    public class Pattern
    {
        [XmlAttribute]
        public string Expression { get; set; } = "";

        [XmlAttribute]
        public bool Include { get; set; }

        [XmlAttribute]
        public bool Trim { get; set; }

        [XmlAttribute]
        public bool InstallOnly { get; set; }

        public string WhereClause { get; set; }

        public string OrderByClause { get; set; }

        [XmlArrayItem("Column")]
        public List<string> InstallOnlyColumns { get; set; } = new List<string>();

        [XmlArrayItem("Column")]
        public List<string> IncludeColumns { get; set; } = new List<string>();

        [XmlArrayItem("Column")]
        public List<string> ExcludeColumns { get; set; } = new List<string>();

        /// <summary>
        /// No include list, or "*" in it, selects every column of the table.
        /// </summary>
        [XmlIgnore]
        public bool IncludeAll => IncludeColumns.Count == 0 || IncludeColumns.Contains("*");
    }

    /// <summary>
    /// Settings for the views, procedures, functions or synonyms whose names match the expression.
    /// </summary>
    public class DatabaseObject
    {
        [XmlAttribute]
        public string Expression { get; set; } = "";

        [XmlAttribute]
        public bool ExcludeFromScript { get; set; }

        [XmlAttribute]
        public bool StubObject { get; set; }

        public string OverridingDefinition { get; set; }
    }

    /// <summary>
    /// A component of a data source, as the caller names it, with its optional instances and steps.
    /// </summary>
    public class Component
    {
        [XmlAttribute]
        public string Type { get; set; }

        public string DefinitionFile { get; set; }

        public string SnapshotPath { get; set; }

        public string BaselinePath { get; set; }

        public List<Instance> Instances { get; set; } = new List<Instance>();

        [XmlArrayItem("Step")]
        public List<InstallStep> PreInstallSteps { get; set; } = new List<InstallStep>();

        [XmlArrayItem("Step")]
        public List<InstallStep> PostInstallSteps { get; set; } = new List<InstallStep>();

        public IList<InstallStep> GetPreInstallSteps(Instance instance)
        {
            return PreInstallSteps.ToList();
        }

        public IList<InstallStep> GetPostInstallSteps(Instance instance)
        {
            return PostInstallSteps.ToList();
        }
    }

    public class Instance
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string InstanceID { get; set; }

        public List<Variable> Variables { get; set; } = new List<Variable>();
    }

    public class Variable
    {
        public Variable()
        {
        }

        public Variable(string name, string value)
        {
            Name = name;
            Value = value;
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }

    /// <summary>
    /// Named SQL, written inline or in a file, that settings and steps refer to as @Name@.
    /// </summary>
    public class Query
    {
        [XmlAttribute]
        public string Name { get; set; }

        public string Definition { get; set; }

        public string DefinitionFile { get; set; }

        [XmlIgnore]
        public string ActiveDefinition { get; set; }
    }

    public class InstallStep : Query
    {
    }
}
