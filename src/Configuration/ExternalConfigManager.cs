/*
 * When a data-source connector's external configuration is active, replaces its connections with
 * ones built from an external connection-info provider. Configure checks the active flag and
 * requires a type name. It then resolves the type by reflection, creates an instance, loads it,
 * and builds the source, target and system connections from its connection info. Source and target
 * share one Connection object, while the system connection uses the provider's default info with
 * no database override. A type that cannot be resolved, or a missing type name, becomes an
 * InvalidOperationException that carries the external database name in Data.
 */
using System;
using System.IO;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.Utilities.Contracts;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    public static class ExternalConfigManager
    {
        /// <exception cref="InvalidOperationException">External configuration type name improperly configured.</exception>
        public static void Configure(
            DataSourceConnector connector,
            string externalConfiguratorTypeName)
        {
            // An inactive external configuration leaves the connector untouched, even when no type
            // name is given.
            if (!UsesExternalConfiguration(connector)) return;

            // An active configuration with a null or empty type name throws without an inner
            // exception.
            if (string.IsNullOrEmpty(externalConfiguratorTypeName))
                throw NewMissingExternalConfiguratorException(connector.ExternalConfig, null);

            ConfigureExternalType(connector, externalConfiguratorTypeName);
        }

        private static void ConfigureExternalType(DataSourceConnector connector, string typeName)
        {
            Require.Arg("connector", connector).NotNull();
            Require.Arg("typeName", typeName).NotNull();

            IConnectionInfoProvider provider;
            Type providerType;

            try
            {
                // Passing true makes an unresolvable type throw instead of returning null, so
                // every lookup failure reaches the catch below and is wrapped with the original as
                // its inner exception.
                providerType = Type.GetType(typeName, true);
            }
            catch (Exception exception)
            {
                throw NewMissingExternalConfiguratorException(connector.ExternalConfig, exception);
            }

            try
            {
                // The cast requires the type to implement IConnectionInfoProvider. Only
                // TargetInvocationException is caught, so cast errors and missing-constructor
                // errors pass through unchanged.
                provider = (IConnectionInfoProvider) Activator.CreateInstance(providerType);
            }
            catch (System.Reflection.TargetInvocationException exception)
            {
                // A constructor that throws surfaces wrapped in TargetInvocationException. Its
                // inner exception is rethrown so the caller sees the real cause, and for a missing
                // file the file name is also copied into Data.
                Exception inner = exception.InnerException;

                var innerFileEx = inner as FileNotFoundException;
                if (innerFileEx != null)
                    inner.Data["FileName"] = innerFileEx.FileName;

                throw inner;
            }

            Configure(connector, provider);
        }

        private static void Configure(DataSourceConnector connector, IConnectionInfoProvider provider)
        {
            // Each connector gets a new provider instance, so each one is loaded before use.
            provider.Load();

            // The provider may map the configured external database name to the name actually
            // used.
            string databaseName = provider.ResolveDatabaseName(connector.ExternalConfig.Database);

            Connection connection = CreateConnection(provider, databaseName);
            // Source and target get the same instance, so a later change made through one is seen
            // through the other.
            connector.SourceConnection = connection;
            connector.TargetConnection = connection;

            // Called without a database, so the system connection keeps whatever database the
            // provider's default connection info names.
            connector.SystemConnection = CreateConnection(provider);
        }

        /// <summary>
        ///     Creates the <see cref="Connection" />.
        /// </summary>
        /// <param name="provider">The connection info provider.</param>
        /// <param name="database">The database name to override the one in the connection string.</param>
        /// <returns>The new <see cref="Connection" />.</returns>
        private static Connection CreateConnection(IConnectionInfoProvider provider, string database = null)
        {
            IConnectionInfo info;

            // A null or empty name selects the provider's default connection info instead of an
            // overridden one.
            if (string.IsNullOrEmpty(database))
            {
                info = provider.GetConnectionInfo();
            }
            else
            {
                info = provider.GetConnectionInfo(database);
            }

            return new Connection
                   {
                       ConnectionString = new ConnectionString
                                          {
                                              Database = info.Database,
                                              Server = info.HostName,
                                              UserID = info.UserID,
                                              Password = info.Password
                                          },
                       DeleteIfExists = false
                   };
        }

        private static bool UsesExternalConfiguration(DataSourceConnector connector)
        {
            return connector.ExternalConfig.Active;
        }

        private static InvalidOperationException NewMissingExternalConfiguratorException(ExternalConfigSpec externalConfig, Exception innerException)
        {
            var exception = new InvalidOperationException("External configuration type name improperly configured. Database connector configuration expects external configuration, but the specified type was unable to be retrieved. ", innerException);

            // The configured external database name goes into Data, so the failing connector can
            // be identified.
            exception.Data["ExternalDatabaseName"] = externalConfig.Database;

            return exception;
        }
    }
}
