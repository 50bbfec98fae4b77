/*
 * Models a connector's XML for XmlSerializer: source, target and system connections whose server,
 * database, user and password are attributes, each with a delete-if-exists flag, and a switch with
 * a database name for external configuration. The interfaces describe a provider that can supply
 * connection details instead, for the default database or for a named one.
 */
using System.Xml.Serialization;

namespace BrareRio.DatabaseVersioning.Configuration
{
    /// <summary>
    /// Connections of a data source: ConnectorDirectory\&lt;data source&gt;.xml, or built by an
    /// external configurator.
    /// </summary>
    public class DataSourceConnector
    {
        public Connection SourceConnection { get; set; }

        public Connection TargetConnection { get; set; }

        public Connection SystemConnection { get; set; }

        /// <summary>
        /// Created here, so a connector whose XML has no ExternalConfig element still has one, with
        /// Active false.
        /// </summary>
        public ExternalConfigSpec ExternalConfig { get; set; } = new ExternalConfigSpec();
    }

    public class ExternalConfigSpec
    {
        [XmlAttribute]
        public bool Active { get; set; }

        [XmlAttribute]
        public string Database { get; set; }
    }

    public class Connection
    {
        public ConnectionString ConnectionString { get; set; }

        [XmlAttribute]
        public bool DeleteIfExists { get; set; }
    }

    public class ConnectionString
    {
        [XmlAttribute]
        public string Server { get; set; }

        [XmlAttribute]
        public string Database { get; set; }

        [XmlAttribute]
        public string UserID { get; set; }

        [XmlAttribute]
        public string Password { get; set; }
    }

    /// <summary>
    /// Supplies connections when a connector says ExternalConfig Active; the caller names its type
    /// in ResourceLocator.ExternalConfiguratorTypeName.
    /// </summary>
    public interface IConnectionInfoProvider
    {
        void Load();

        string ResolveDatabaseName(string database);

        IConnectionInfo GetConnectionInfo();

        IConnectionInfo GetConnectionInfo(string database);
    }

    public interface IConnectionInfo
    {
        string Database { get; }

        string HostName { get; }

        string UserID { get; }

        string Password { get; }
    }
}
