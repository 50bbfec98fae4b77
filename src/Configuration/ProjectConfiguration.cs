/*
 * Holds the settings for one project operation against one data source. These are the operation,
 * the data source definition, an optional component and instance, and a resource locator that
 * supplies connectors, snapshot directories, component definitions and install steps. The
 * connector, component path and component definition are each fetched from the locator on first
 * read and cached in fields, so later reads reuse the same objects. The operation picks the
 * connection that database contexts use: Export and DataDiff read from the source connection, and
 * every other operation uses the target. Table and object settings are found by matching names
 * against the component definition's wildcard expressions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using BrareRio.DataAccess;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.Utilities.Collections;
using BrareRio.Utilities.Contracts;
using BrareRio.Utilities.Contracts.Types;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Exceptions;
using BrareRio.Utilities.Text;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    public class ProjectConfiguration
    {
        /// <summary>
        /// Cache for DataSourceConnector; null until that property is first read.
        /// </summary>
        private DataSourceConnector m_DataSourceConnector;
        /// <summary>
        /// Cache for ComponentPath, filled by the locator on first read.
        /// </summary>
        private string m_ComponentPath;
        /// <summary>
        /// Cache for ComponentDefinition; set only after the definition has been loaded and
        /// configured.
        /// </summary>
        private ComponentDefinition m_ComponentDefinition;
        /// <summary>
        /// The only wildcard character the matchers recognise: a lone "*" matches every name, and a
        /// leading or trailing one matches by suffix or prefix.
        /// </summary>
        private const string Wildcard = "*";

        public ProjectConfiguration(ProjectOperation operation, DataSourceDefinition dataSourceDefinition, Component component,
         Instance instance, ResourceLocator locator)
        {
            // Component and instance are not checked; Instance may be null, which
            // ConfigureComponentDefinition skips and AssertInstanceDefined rejects only when
            // parameters are declared.
            Require.Arg("operation", operation).Enum().Defined();
            Require.Arg("dataSourceDefinition", dataSourceDefinition).NotNull();
            Require.Arg("locator", locator).NotNull();

            Locator = locator;
            Operation = operation;
            DataSourceDefinition = dataSourceDefinition;
            Component = component;
            Instance = instance;

            // Must run after the assignments above, because reading ConnectionToUse needs
            // Operation, DataSourceDefinition and Locator; it also loads the connector now rather
            // than lazily.
            ConnectionResolver = new ConnectionResolver(locator, ConnectionToUse);
        }

        private ResourceLocator Locator { get; set; }

        public bool UsingExternalConfig
        {
            // Reading this loads the connector if it has not been loaded yet.
            get { return DataSourceConnector.ExternalConfig.Active; }
        }

        public string OriginalDatabaseName
        {
            // Null whenever no external configuration is active, so callers must handle a missing
            // name.
            get { return UsingExternalConfig ? DataSourceConnector.ExternalConfig.Database : null; }
        }

        public ProjectOperation Operation { get; private set; }

        public DataSourceDefinition DataSourceDefinition { get; private set; }

        public Component Component { get; private set; }

        public Instance Instance { get; private set; }

        public Tracer Tracer
        {
            get { return Locator.Tracer; }
        }

        internal ConnectionResolver ConnectionResolver { get; private set; }

        public DataSourceConnector DataSourceConnector
        {
            get
            {
                if (m_DataSourceConnector == null)
                {
                    var connectorFile = DataSourceDefinition.Settings.DatabaseConfigFile;
                    // A null, empty or whitespace-only file name falls back to the locator's
                    // default connector for the data source name.
                    if (string.IsNullOrWhiteSpace(connectorFile)) {
                        m_DataSourceConnector = Locator.GetDataSourceConnector(DataSourceDefinition.Name);
                    }
                    else {
                        m_DataSourceConnector = Locator.GetDataSourceConnector(DataSourceDefinition.Name, connectorFile);
                    }
                }
                return m_DataSourceConnector;
            }
        }

        public ConnectionString ConnectionToUse
        {
            get
            {
                // Export and DataDiff read from the source; any other operation, such as an
                // install, works on the target.
                var connection = (Operation == ProjectOperation.Export || Operation == ProjectOperation.DataDiff)
                                    ? DataSourceConnector.SourceConnection
                                    : DataSourceConnector.TargetConnection;
                return connection.ConnectionString;
            }
        }

        public ConnectionString SystemConnection
        {
            get { return DataSourceConnector.SystemConnection.ConnectionString; }
        }

        public string ComponentPath
        {
            get
            {
                // Component, instance and operation are fixed after construction, so the cached
                // directory stays valid.
                if (m_ComponentPath == null) {
                    m_ComponentPath = Locator.GetComponentSnapshotDirectory(Component, Instance, Operation);
                }
                return m_ComponentPath;
            }
        }

        public ComponentDefinition ComponentDefinition
        {
            // The field is assigned only after GetComponentDefinition returns, so if configuring
            // throws, nothing is cached and the next read tries again.
            get { return m_ComponentDefinition ?? (m_ComponentDefinition = GetComponentDefinition()); }
        }

        private ComponentDefinition GetComponentDefinition()
        {
            ComponentDefinition definition;
            // With no definition file, the locator resolves the definition from the data source
            // name and component type alone.
            if (string.IsNullOrEmpty(Component.DefinitionFile)) {
                definition = Locator.GetComponentDefinition(DataSourceDefinition.Name, Component.Type);
            }
            else {
                definition = Locator.GetComponentDefinition(DataSourceDefinition.Name, Component.Type, Component.DefinitionFile);
            }
            // Configuring here means every cached definition already has its parameters checked,
            // its variables added and its queries prepared.
            ConfigureComponentDefinition(definition);
            return definition;
        }

        private void ConfigureComponentDefinition(ComponentDefinition definition)
        {
            // Runs before any variable is added, so a missing parameter leaves the definition's
            // variable list untouched.
            AssertAllParametersDefined(definition.Settings.Parameters);
            var variables = definition.Settings.Variables;
            // Always the target connection, whatever the operation, so an Export definition still
            // sees the target server's values.
            ConnectionString serverInfoConnection = DataSourceConnector.TargetConnection.ConnectionString;
            variables.Add(new Variable("_TargetServerAddress", serverInfoConnection.Server));
            variables.Add(new Variable("_TargetDatabase", serverInfoConnection.Database));
            variables.Add(new Variable("_TargetUserID", serverInfoConnection.UserID));
            variables.Add(new Variable("_TargetPassword", serverInfoConnection.Password));
            // Without an instance, only the four target connection variables are added.
            if (Instance != null) {
                variables.Add(new Variable("_InstanceID", Instance.InstanceID));
                variables.AddRange(Instance.Variables);
            }
            // Runs last, after the variable list is complete.
            ProjectConfigQueries.PrepareSettingsQueries(definition.Settings);
        }

        internal DbContext CreateDbContext()
        {
            // Follows the operation: source for Export and DataDiff, target otherwise.
            return CreateDbContext(ConnectionToUse);
        }

        internal DbContext CreateDbContextForSource()
        {
            // Always the source connection, regardless of operation.
            return CreateDbContext(DataSourceConnector.SourceConnection.ConnectionString);
        }

        private DbContext CreateDbContext(ConnectionString connectionString)
        {
            DbConnectionInfo connectionInfo = GetDbConnectionInfo(connectionString);
            return new DbContext(connectionInfo);
        }

        internal DbContext CreateDbContextForMaster()
        {
            // Same server and credentials as ConnectionToUse, but connected to the master database
            // instead.
            DbConnectionInfo connectionInfo = GetDbConnectionInfo(ConnectionToUse, /* useMasterDatabase */ true);
            return new DbContext(connectionInfo);
        }

        private DbConnectionInfo GetDbConnectionInfo(ConnectionString connection, bool useMasterDatabase = false)
        {
            // For example, a target of Server=db1;Database=Sales gives Sales normally and master
            // when useMasterDatabase is true.
            string databaseName = useMasterDatabase ? "master" : connection.Database;
            var info = new DbConnectionInfo
                (
                    DriverType.Microsoft,
                    DatabaseType.SQL_Server,
                    connection.Server,
                    databaseName,
                    connection.UserID,
                    connection.Password,
                    null,
                    null,
                    null,
                    null
                );
            // Every context built here gets the data source's command timeout.
            info.CommandTimeout = DataSourceDefinition.Settings.CommandTimeout;
            return info;
        }

        /// <summary>
        /// Returns the first match in definition order, so an earlier "*" entry wins over a later
        /// exact name; with Procedures ["*", "usp_Load"], looking up "usp_Load" returns the "*"
        /// entry.
        /// </summary>
        public bool TryGetObjectConfig(string objectName, DbObjectType objectType, out DatabaseObject objectConfig)
        {
            IEnumerable<DatabaseObject> objectConfigs = GetObjectConfigs(objectType);

            List<DatabaseObject> objects = GetApplicableObjects(objectConfigs, objectName);
            if (objects.Count > 0) {
                objectConfig = objects.First();
                return true;
            }
            else {
                objectConfig = null;
                return false;
            }
        }

        private IEnumerable<DatabaseObject> GetObjectConfigs(DbObjectType objectType)
        {
            // Only Function, Procedure and Synonym have their own lists; every other type value
            // falls through to Views.
            switch (objectType) {
                case DbObjectType.Function:
                    return ComponentDefinition.Functions;
                case DbObjectType.Procedure:
                    return ComponentDefinition.Procedures;
                case DbObjectType.Synonym:
                    return ComponentDefinition.Synonyms;
            }
            // Includes DbObjectType.View
            return ComponentDefinition.Views;
        }

        /// <summary>
        /// Returns null when no table pattern matches; otherwise every matching pattern is passed
        /// on in definition order, and overrideSplit is passed through unchanged.
        /// </summary>
        public TableConfig GetTableConfig(string tableName, bool overrideSplit = false)
        {
            List<Pattern> patterns = GetApplicablePatterns(tableName);
            if (patterns.Count == 0) return null;

            return new TableConfig(this, tableName, patterns, overrideSplit);
        }

        internal IEnumerable<InstallStep> GetPreInstallSteps()
        {
            return Locator.GetPreInstallSteps(Component, Instance, Operation);
        }

        internal IEnumerable<InstallStep> GetPostInstallSteps()
        {
            return Locator.GetPostInstallSteps(Component, Instance, Operation);
        }

        private List<Pattern> GetApplicablePatterns(string tableName)
        {
            var patterns = new List<Pattern>();
            foreach (Pattern metadata in ComponentDefinition.Tables) {
                string expression = metadata.Expression;
                // Empty expressions never match anything.
                if (expression.Length > 0) {
                    // The enclosed case must be tested before the single-sided cases, or "*Log*"
                    // would be treated as suffix "Log*".
                    if (IsWildcard(expression)) {
                        patterns.Add(metadata);
                    }
                    else if (EnclosedWithWildcards(expression)) {
                        // Replace strips every "*", including inner ones: "*Order*Line*" becomes
                        // "OrderLine". "*Audit*" becomes "Audit", which matches "tblAuditTrail"
                        // ignoring case.
                        string expr = expression.Replace(Wildcard, "");
                        if (tableName.IndexOf(expr, StringComparison.CurrentCultureIgnoreCase) >= 0) {
                            patterns.Add(metadata);
                        }
                    }
                    else if (StartsWithWildcard(expression)) {
                        // "*_log" becomes "_log", which matches "Orders_Log".
                        string expr = expression.Substring(1);
                        if (tableName.EndsWithNoCase(expr)) {
                            patterns.Add(metadata);
                        }
                    }
                    else if (EndsWithWildcard(expression)) {
                        // "tmp*" becomes "tmp", which matches "TmpImport".
                        string expr = expression.Substring(0, expression.Length - 1);
                        if (tableName.StartsWithNoCase(expr)) {
                            patterns.Add(metadata);
                        }
                    }
                    else if (tableName.EqualsNoCase(expression)) {
                        patterns.Add(metadata);
                    }
                }
            }
            return patterns;
        }

        /// <summary>
        /// Applies the same matching rules as GetApplicablePatterns to stored procedures,
        /// functions, synonyms and views, returning every match in list order.
        /// </summary>
        private static List<DatabaseObject> GetApplicableObjects(IEnumerable<DatabaseObject> objects, string objectName)
        {
            var objectsConfigs = new List<DatabaseObject>();
            foreach (DatabaseObject config in objects) {
                string expression = config.Expression;
                if (expression.Length > 0) {
                    if (IsWildcard(expression)) {
                        objectsConfigs.Add(config);
                    }
                    else if (EnclosedWithWildcards(expression)) {
                        string expr = expression.Replace(Wildcard, "");
                        if (objectName.IndexOfNoCase(expr) >= 0) {
                            objectsConfigs.Add(config);
                        }
                    }
                    else if (StartsWithWildcard(expression)) {
                        string expr = expression.Substring(1);
                        if (objectName.EndsWithNoCase(expr)) {
                            objectsConfigs.Add(config);
                        }
                    }
                    else if (EndsWithWildcard(expression)) {
                        string expr = expression.Substring(0, expression.Length - 1);
                        if (objectName.StartsWithNoCase(expr)) {
                            objectsConfigs.Add(config);
                        }
                    }
                    else if (objectName.EqualsNoCase(expression)) {
                        objectsConfigs.Add(config);
                    }
                }
            }
            return objectsConfigs;
        }

        private static bool IsWildcard(string expression)
        {
            return expression.Equals(Wildcard);
        }

        private static bool StartsWithWildcard(string expression)
        {
            return expression.StartsWith(Wildcard);
        }

        private static bool EndsWithWildcard(string expression)
        {
            return expression.EndsWith(Wildcard);
        }

        private static bool EnclosedWithWildcards(string expression)
        {
            // The length check stops a lone "*" from counting as enclosed. "**" does count as
            // enclosed, and stripping it leaves an empty string, which IndexOf finds at position 0
            // in any table name.
            return expression.Length > 1 && StartsWithWildcard(expression) && EndsWithWildcard(expression);
        }

        private void AssertAllParametersDefined(IList<string> parameters)
        {
            // A definition without parameters needs no instance, so it returns before the instance
            // check.
            if (!parameters.Any()) return;
            AssertInstanceDefined();
            Variable variable;
            // A converted variable is added to the shared Instance.Variables list, so it counts in
            // the complement check below and is also copied by the AddRange in
            // ConfigureComponentDefinition.
            if (Instance.TryConvertInstanceIDToVariable(parameters, out variable))
            {
                Instance.Variables.Add(variable);
            }
            IList<string> missing = Instance.Variables.Complement(parameters);
            // Only the first missing parameter is named in the exception.
            if (missing.Count > 0) {
                throw NewMissingParameterException(missing.First());
            }
        }

        private void AssertInstanceDefined()
        {
            if (Instance == null) {
                throw NewInstanceRequiredException();
            }
        }

        private static ConfigurationException NewInstanceRequiredException()
        {
            return Throwable.For("The component definition requires an instance configuration.").As<ConfigurationException>();
        }

        private static ConfigurationException NewMissingParameterException(string parameter)
        {
            // The parameter name is attached as the "Parameter" entry on the exception.
            return Throwable.For("The component definition expected a parameter that was not provided.")
                .Add("Parameter", parameter)
                .As<ConfigurationException>();
        }
    }
}
