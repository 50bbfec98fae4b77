/*
 * Wraps a resource locator and a default connection string, so script substitution can read the
 * default connection and look up the target connection string of a data source by name.
 */
using BrareRio.DatabaseVersioning.Configuration;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    internal sealed class ConnectionResolver
    {
        private readonly ResourceLocator m_Locator;

        public ConnectionResolver(ResourceLocator locator, ConnectionString defaultConnection)
        {
            m_Locator = locator;
            DefaultConnection = defaultConnection;
        }

        public ConnectionString DefaultConnection { get; private set; }

        /// <summary>
        /// Returns the connection string of the found connector's target connection. When the
        /// locator finds no connector, it returns false and the out value is null.
        /// </summary>
        public bool TryGetDatabaseConnector(string dataSource, out ConnectionString connection)
        {
            DataSourceConnector dataSourceConnector;
            if (m_Locator.TryGetDataSourceConnector(dataSource, out dataSourceConnector))
            {
                connection = dataSourceConnector.TargetConnection.ConnectionString;
                return true;
            }

            connection = null;
            return false;
        }
    }
}
