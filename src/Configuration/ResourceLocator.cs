/*
 * Finds and loads the XML configuration for a database versioning application: data source
 * definitions, per-data-source component definitions, connectors, and install step files. Every
 * path first goes through ExpandPath, which turns forward slashes into the platform separator and
 * resolves a leading "~" plus separator against the directory of this assembly. The application
 * directory is found lazily by searching the repositories in list order for a folder named after
 * the application, and it is cached after that. Definitions and component snapshots sit under that
 * directory, while connectors come from a separate connector directory. When no connector file
 * exists, a connector can be built for an external configurator.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity.Design.PluralizationServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.Utilities.Contracts;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Exceptions;
using BrareRio.Utilities.Text.DynamicSubstitution;
using BrareRio.Utilities.Xml;

using ExceptionExtensions = BrareRio.Utilities.Exceptions.Extensions;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    /// <summary>
    /// Lookups that find nothing throw a ConfigurationException when a directory or definition is
    /// missing, and a FileNotFoundException when a given file path does not exist.
    /// </summary>
    public sealed class ResourceLocator
    {
        /// <summary>
        /// Empty until first read, unless the four-argument constructor sets it; see
        /// ApplicationDirectory.
        /// </summary>
        private string m_ApplicationDirectory;
        /// <summary>
        /// Static, so one pluralization service is shared by all instances once it is created.
        /// </summary>
        private static PluralizationService m_PluralizationService;
        /// <summary>
        /// A null value here means the Tracer getter supplies a NullTracer.
        /// </summary>
        private Tracer m_Tracer;
        
        private const string DataSourceDefinitionDirectoryName = "Databases";
        private const string DataSourceDefinitionExtension = "xml";
        private const string ComponentDefinitionDirectoryName = "Definitions";
        private const string ComponentDefinitionExtension = "xml";
        private const string ComponentSnapshotDirectory = "Components";
        private const string PreUninstallStepsDirectoryName = "PreUninstallSteps";
        private const string PostUninstallStepsDirectoryName = "PostUninstallSteps";
        private const string PreInstallStepsDirectoryName = "PreInstallSteps";
        private const string PostInstallStepsDirectoryName = "PostInstallSteps";
        private const string DataSourceConnectorExtension = "xml";

        /// <summary>
        /// The chained constructor runs first and expands the connector directory and repositories.
        /// The application directory is then stored exactly as given, without ExpandPath, so a "~"
        /// prefix here is not resolved.
        /// </summary>
        public ResourceLocator(string application, string applicationDirectory, string connectorDirectory, IList<string> repositories)
            : this(application, connectorDirectory, repositories)
        {
            ApplicationDirectory = applicationDirectory;
        }

        /// <summary>
        /// ExpandPath rejects a null or empty connector directory. ExpandPaths builds a new list
        /// with ToList, so later changes to the caller's list do not reach Repositories.
        /// </summary>
        public ResourceLocator(string application, string connectorDirectory, IList<string> repositories)
        {
            Application = application;
            ConnectorDirectory = ExpandPath(connectorDirectory);
            Repositories = ExpandPaths(repositories);
        }

        /// <summary>
        /// An explicit value, or the first resolved one, is returned on every later read. A null or
        /// empty value triggers a repository search for the Application name, which throws if no
        /// repository contains it.
        /// </summary>
        private string ApplicationDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(m_ApplicationDirectory)) {
                    m_ApplicationDirectory = ResolveApplicationPath(Application);
                }

                return m_ApplicationDirectory;
            }
            set { m_ApplicationDirectory = value; }
        }

        private string Application { get; set; }

        private string ConnectorDirectory { get; set; }

        private IList<string> Repositories { get; set; }

        /// <summary>
        /// The path is expanded like the constructor's repositories and searched after them. If
        /// ApplicationDirectory has already been resolved, its cached value is not affected.
        /// </summary>
        public void AddRepository(string path)
        {
            string expandedPath = ExpandPath(path);
            Repositories.Add(expandedPath);
        }

        public string ExternalConfiguratorTypeName { get; set; }

        /// <summary>
        /// A null, empty or whitespace-only type name means external configuration is off.
        /// </summary>
        private bool IsUsingExternalConfiguration
        {
            get { return !string.IsNullOrWhiteSpace(ExternalConfiguratorTypeName); }
        }

        private static PluralizationService PluralizationService
        {
            get
            {
                return m_PluralizationService ?? (m_PluralizationService = CreatePluralizationService());
            }
        }

        private static PluralizationService CreatePluralizationService()
        {
            CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture("en-US");
            return PluralizationService.CreateService(cultureInfo);
        }

        public Tracer Tracer
        {
            // Never returns null. Setting null makes the next read create and keep a new
            // NullTracer.
            get { return m_Tracer ?? (m_Tracer = new NullTracer()); }
            set { m_Tracer = value; }
        }

        /// <summary>
        /// Returns the first match in repository order. For example, with repositories "C:\r1" and
        /// "C:\r2" and dataSource "Sales", it checks "C:\r1\Sales" and then "C:\r2\Sales". The
        /// application directory and each data source's component definitions are both found this
        /// way.
        /// </summary>
        private string ResolveApplicationPath(string dataSource)
        {
            dataSource.NotNullOrEmpty("dataSource");

            foreach (string repository in Repositories) {
                string path = Path.Combine(repository, dataSource);

                if (Directory.Exists(path)) {
                    return path;
                }
            }

            throw NewDataSourceDirectoryNotFoundException(dataSource);
        }

        /// <summary>
        /// Unlike GetDataSourceDefinition, the caller's path is used directly after expansion, and
        /// nothing is derived from the application directory.
        /// </summary>
        public DataSourceDefinition GetDataSourceDefinitionByPath(string path)
        {
            path.NotNullOrEmpty("path");

            path = ExpandPath(path);
            if (!File.Exists(path)) {
                throw NewInvalidDataSourceDefinitionPathException(path);
            }

            return LoadDataSourceDefinition(path);
        }

        /// <summary>
        /// Looks in the application's Databases folder, not in the data source's own repository
        /// folder. For example, "Sales" resolves to
        /// "&lt;ApplicationDirectory&gt;\Databases\Sales.xml".
        /// </summary>
        public DataSourceDefinition GetDataSourceDefinition(string dataSource)
        {
            dataSource.NotNullOrEmpty("dataSource");

            string path = GetDataSourceDefinitionPath(dataSource);
            if (!File.Exists(path)) {
                throw NewDataSourceDefinitionNotFoundException(dataSource);
            }

            return LoadDataSourceDefinition(path);
        }

        private static DataSourceDefinition LoadDataSourceDefinition(string path)
        {
            path.NotNullOrEmpty("path");

            return XmlSerializationHelpers.LoadFrom<DataSourceDefinition>(path);
        }

        private string GetDataSourceDefinitionPath(string dataSource)
        {
            dataSource.NotNullOrEmpty("dataSource");

            string directory = GetDataSourceDefinitionDirectory();
            string fileName = GetDataSourceDefinitionFileName(dataSource);

            return Path.Combine(directory, fileName);
        }

        private string GetDataSourceDefinitionDirectory()
        {
            return Path.Combine(ApplicationDirectory, DataSourceDefinitionDirectoryName);
        }

        private static string GetDataSourceDefinitionFileName(string dataSource)
        {
            dataSource.NotNullOrEmpty("dataSource");

            return dataSource + "." + DataSourceDefinitionExtension;
        }

        /// <summary>
        /// The Definitions folder is under the data source's own repository directory. For example,
        /// data source "Sales" and component "Orders" give
        /// "&lt;repo&gt;\Sales\Definitions\Orders.xml". A missing data source directory throws a
        /// ConfigurationException, and a missing file throws a FileNotFoundException.
        /// </summary>
        public ComponentDefinition GetComponentDefinition(string dataSource, string component)
        {
            dataSource.NotNullOrEmpty("dataSource");
            component.NotNullOrEmpty("component");

            string path;
            ComponentDefinition definition;
            if (TryGetComponentDefinition(dataSource, component, out path, out definition)) {
                return definition;
            }

            throw NewInvalidComponentDefinitionPathException(path);
        }

        /// <summary>
        /// The path is set even when false is returned, so callers can name the missing file in
        /// their exception.
        /// </summary>
        private bool TryGetComponentDefinition(string dataSource, string component, out string path,
                                               out ComponentDefinition definition)
        {
            dataSource.NotNullOrEmpty("dataSource");
            component.NotNullOrEmpty("component");

            path = ResolveComponentDefinitionPath(dataSource, component);
            if (!File.Exists(path)) {
                definition = null;
                return false;
            }

            definition = LoadComponentDefinition(path);
            return true;
        }

        private string ResolveComponentDefinitionPath(string dataSource, string component)
        {
            dataSource.NotNullOrEmpty("dataSource");
            component.NotNullOrEmpty("component");

            string directory = GetComponentDefinitionDirectory(dataSource);
            string fileName = GetComponentDefinitionFileName(component);
            return Path.Combine(directory, fileName);
        }

        private string GetComponentDefinitionDirectory(string dataSource)
        {
            dataSource.NotNullOrEmpty("dataSource");

            string applicationPath = ResolveApplicationPath(dataSource);
            return Path.Combine(applicationPath, ComponentDefinitionDirectoryName);
        }

        private static string GetComponentDefinitionFileName(string component)
        {
            component.NotNullOrEmpty("component");

            return component + "." + ComponentDefinitionExtension;
        }

        /// <summary>
        /// The explicit path wins when the file exists. Otherwise a warning is traced and the
        /// default location is tried. If that also fails, the exception names the explicit path,
        /// not the default one.
        /// </summary>
        public ComponentDefinition GetComponentDefinition(string dataSource, string component, string path)
        {
            dataSource.NotNullOrEmpty("dataSource");
            component.NotNullOrEmpty("component");
            path.NotNullOrEmpty("path");

            path = ExpandPath(path);
            if (File.Exists(path)) {
                return LoadComponentDefinition(path);
            }

            TraceInvalidComponentDefinitionPath(dataSource, component, path);

            string originalPath;
            ComponentDefinition originalDefinition;
            if (TryGetComponentDefinition(dataSource, component, out originalPath, out originalDefinition)) {
                return originalDefinition;
            }

            throw NewInvalidComponentDefinitionPathException(path);
        }

        private ComponentDefinition LoadComponentDefinition(string path)
        {
            return XmlSerializationHelpers.LoadFrom<ComponentDefinition>(path);
        }

        /// <summary>
        /// Joins a name, such as a steps folder, onto the component's snapshot directory; see
        /// GetComponentSnapshotDirectory.
        /// </summary>
        private string ResolveComponentSnapshotRelativePath(Component component, Instance instance, ProjectOperation operation,
                                                            string path)
        {
            component.NotNull("component");
            path.NotNullOrEmpty("path");

            string directory = GetComponentSnapshotDirectory(component, instance, operation);
            return Path.Combine(directory, path);
        }

        /// <summary>
        /// A component with any instances needs a named instance, and without instances the
        /// instance argument is ignored. Example: type "Table" with instance "Main" and no
        /// configured path gives "&lt;ApplicationDirectory&gt;\Components\Tables\Main". Expansion
        /// comes last, so a configured "~/Snap" still gets resolved after the instance name is
        /// added.
        /// </summary>
        public string GetComponentSnapshotDirectory(Component component, Instance instance, ProjectOperation operation)
        {
            component.NotNull("component");

            bool instances = component.Instances.Any();
            if (instances) {
                if (instance == null) {
                    throw NewInstanceNotSpecifiedException(component);
                } else {
                    AssertInstanceHasName(instance);
                }
            }

            // Every operation other than Baseline uses SnapshotPath.
            string path = (operation == ProjectOperation.Baseline) ? component.BaselinePath : component.SnapshotPath;

            if (string.IsNullOrEmpty(path)) {
                path = GetComponentSnapshotDirectory(component.Type, instances);
            }

            if (instances) {
                path = Path.Combine(path, instance.Name);
            }

            path = ExpandPath(path);
            return path;
        }

        private string GetComponentSnapshotDirectory(string component, bool instances)
        {
            component.NotNullOrEmpty("component");

            string directory = GetComponentSnapshotDirectory();
            // The English (en-US) pluralizer is used only for components with instances, so
            // "Table" becomes "Tables". Without instances the type name is used as is.
            string componentPath = instances ? PluralizationService.Pluralize(component) : component;

            return Path.Combine(directory, componentPath);
        }

        private string GetComponentSnapshotDirectory()
        {
            return Path.Combine(ApplicationDirectory, ComponentSnapshotDirectory);
        }

        /// <summary>
        /// For any operation except Uninstall, a non-empty list of steps declared on the component
        /// wins. If that list is empty, the PostInstallSteps folder is scanned. Uninstall always
        /// scans PostUninstallSteps under the snapshot directory for the Uninstall operation, which
        /// uses SnapshotPath.
        /// </summary>
        public IEnumerable<InstallStep> GetPostInstallSteps(Component component, Instance instance, ProjectOperation operation)
        {
            component.NotNull("component");

            if (operation != ProjectOperation.Uninstall) {
                IList<InstallStep> steps = component.GetPostInstallSteps(instance);
                if (steps.Count > 0) {
                    return steps;
                }
            }

            string directoryName =
                (operation == ProjectOperation.Uninstall) ? PostUninstallStepsDirectoryName : PostInstallStepsDirectoryName;

            string directory = ResolveComponentSnapshotRelativePath(component, instance, operation, directoryName);

            return GetInstallSteps(directory);
        }

        /// <summary>
        /// Mirrors GetPostInstallSteps, using the pre-install step lists and the PreInstallSteps or
        /// PreUninstallSteps folder.
        /// </summary>
        public IEnumerable<InstallStep> GetPreInstallSteps(Component component, Instance instance, ProjectOperation operation)
        {
            component.NotNull("component");

            if (operation != ProjectOperation.Uninstall) {
                IList<InstallStep> steps = component.GetPreInstallSteps(instance);
                if (steps.Count > 0) {
                    return steps;
                }
            }

            string directoryName =
                (operation == ProjectOperation.Uninstall) ? PreUninstallStepsDirectoryName : PreInstallStepsDirectoryName;

            string directory = ResolveComponentSnapshotRelativePath(component, instance, operation, directoryName);

            return GetInstallSteps(directory);
        }

        /// <summary>
        /// This is an iterator, so the directory is checked and read only when the result is
        /// enumerated, not when the method is called. A missing directory gives an empty sequence.
        /// </summary>
        private static IEnumerable<InstallStep> GetInstallSteps(string directory)
        {
            if (Directory.Exists(directory)) {
                // Steps run in file name order. Every file is taken regardless of extension, and
                // each step is named after its file name without the extension.
                string[] files = Directory.GetFiles(directory);
                // Ordinal order compares character codes. For example, "10_b" sorts before "2_a",
                // and uppercase letters sort before lowercase, so numeric prefixes need zero
                // padding to run in numeric order.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files) {
                    var step = new InstallStep() {
                        Name = Path.GetFileNameWithoutExtension(file),
                        DefinitionFile = file
                    };

                    yield return step;
                }
            }
        }

        /// <summary>
        /// Throws a ConfigurationException when there is neither a connector file nor external
        /// configuration.
        /// </summary>
        public DataSourceConnector GetDataSourceConnector(string dataSource)
        {
            DataSourceConnector connector;
            if (TryGetDataSourceConnector(dataSource, out connector))
            {
                return connector;
            }

            throw NewDataSourceConnectorNotFoundException(dataSource);
        }

        /// <summary>
        /// A file in the connector directory takes precedence even when an external configurator is
        /// set. A synthesized connector is only the second choice.
        /// </summary>
        internal bool TryGetDataSourceConnector(string dataSource, out DataSourceConnector connector)
        {
            dataSource.NotNullOrEmpty("dataSource");

            string path;
            if (TryGetDataSourceConnectorPath(dataSource, out path)) {
                connector = LoadDataSourceConnector(path);
                return true;
            }

            if (TryCreateDataSourceConnector(dataSource, out connector)) {
                return true;
            }

            connector = null;
            return false;
        }

        /// <summary>
        /// When the explicit path does not exist, a warning is traced and the standard lookup is
        /// used instead. That lookup can still throw.
        /// </summary>
        public DataSourceConnector GetDataSourceConnector(string dataSource, string path)
        {
            dataSource.NotNullOrEmpty("dataSource");
            path.NotNullOrEmpty("path");

            path = ResolveDataSourceConnectorPath(path);
            if (File.Exists(path)) {
                return LoadDataSourceConnector(path);
            }

            TraceInvalidDataSourceConnectorPathWarning(dataSource, path);

            return GetDataSourceConnector(dataSource);
        }

        private bool TryGetDataSourceConnectorPath(string dataSource, out string path)
        {
            dataSource.NotNullOrEmpty("dataSource");

            string fileName = GetDataSourceConnectorFileName(dataSource);
            // For example, "Sales" gives "<ConnectorDirectory>\Sales.xml".
            path = Path.Combine(ConnectorDirectory, fileName);
            if (File.Exists(path)) {
                return true;
            }

            path = null;
            return false;
        }

        /// <summary>
        /// The existence check repeats the one in the callers, so this method can also be used
        /// directly with a FileNotFoundException on a bad path.
        /// </summary>
        private DataSourceConnector LoadDataSourceConnector(string path)
        {
            path.NotNullOrEmpty("path");

            if (!File.Exists(path)) {
                throw NewInvalidDataSourceConnectorPathException(path);
            }

            DataSourceConnector connector;
            using (FileStream stream = File.OpenRead(path)) {
                var serializer = new XmlSerializer(typeof (DataSourceConnector));
                connector = (DataSourceConnector) serializer.Deserialize(stream);
            }

            // Every loaded connector is passed to ExternalConfigManager with the configurator type
            // name, including when that name is empty.
            ConfigureDataSourceConnector(connector);
            return connector;
        }

        private bool TryCreateDataSourceConnector(string dataSource, out DataSourceConnector connector)
        {
            dataSource.NotNullOrEmpty("dataSource");

            if (!IsUsingExternalConfiguration) {
                connector = null;
                return false;
            }

            // A nested object initializer without new sets members on the ExternalConfig object
            // the getter returns. It does not create a new one, so DataSourceConnector must
            // already provide that object.
            connector = new DataSourceConnector() {
                ExternalConfig = {Active = true, Database = dataSource}
            };

            ConfigureDataSourceConnector(connector);
            return true;
        }

        private void ConfigureDataSourceConnector(DataSourceConnector connector)
        {
            ExternalConfigManager.Configure(connector, ExternalConfiguratorTypeName);
        }

        private static string GetDataSourceConnectorFileName(string dataSource)
        {
            return string.Format("{0}.{1}", dataSource, DataSourceConnectorExtension);
        }

        public string ResolveDataSourceConnectorPath(string path)
        {
            path.NotNullOrEmpty("path");

            return ExpandPath(path);
        }

        /// <summary>
        /// Each entry goes through ExpandPath, so any null or empty entry fails its check.
        /// </summary>
        private static IList<string> ExpandPaths(IList<string> paths)
        {
            paths.NotNull("paths");

            return paths.Select(ExpandPath).ToList();
        }

        /// <summary>
        /// Separators are normalized before the prefix test, so on Windows "~/Connectors" becomes
        /// "~\Connectors" and then "&lt;assembly directory&gt;\Connectors". Other relative paths
        /// are returned unchanged.
        /// </summary>
        private static string ExpandPath(string path)
        {
            path.NotNullOrEmpty("path");

            path = NormalizePath(path);

            return IsAppRooted(path) ? ExpandAppRootedPath(path) : path;
        }

        private static string ExpandAppRootedPath(string path)
        {
            path.NotNullOrEmpty("path")
                .Condition(IsAppRooted(path));

            // Removes the two-character prefix, so "~\Definitions" leaves "Definitions" to be
            // joined to the root.
            path = path.Substring(AppRootPrefix.Length);
            string root = GetAppRootDirectory();
            return Path.Combine(root, path);
        }

        private static bool IsAppRooted(string path)
        {
            path.NotNullOrEmpty("path");

            return path.StartsWith(AppRootPrefix);
        }

        private static string AppRootPrefix
        {
            // On Windows this is "~\".
            get { return "~" + Path.DirectorySeparatorChar; }
        }

        private static string GetAppRootDirectory()
        {
            // GetExecutingAssembly returns the assembly that contains this class, which is not
            // necessarily the entry executable, so "~" means this library's folder.
            Assembly assembly = Assembly.GetExecutingAssembly();
            return Path.GetDirectoryName(assembly.Location);
        }

        private static string NormalizePath(string path)
        {
            path.NotNullOrEmpty("path");

            path = NormalizeDirectorySeparators(path);

            return path;
        }

        private static string NormalizeDirectorySeparators(string path)
        {
            path.NotNullOrEmpty("path");

            // On platforms where both separator characters are the same, this changes nothing.
            path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            return path;
        }

        private void TraceInvalidComponentDefinitionPath(string dataSource, string component, string path)
        {
            // Each #Name# placeholder is filled by the matching Value call, and the message is
            // emitted as a warning, not thrown.
            Embed
                .Into("The component definition path '#Path#' provided for the component '#Component#' in the data source '#DataSource#' is invalid.")
                .Value("DataSource", dataSource)
                .Value("Component", component)
                .Value("Path", path)
                .Emit(Tracer.Warn);
        }

        private void TraceInvalidDataSourceConnectorPathWarning(string dataSource, string path)
        {
            Embed
                .Into("The connector path '#Path#' provided for the data source '#DataSource#' is invalid.")
                .Value("DataSource", dataSource)
                .Value("Path", path)
                .Emit(Tracer.Warn);
        }

        /// <summary>
        /// FileNotFoundException carries the expanded path as its FileName.
        /// </summary>
        private FileNotFoundException NewInvalidDataSourceDefinitionPathException(string path)
        {
            return new FileNotFoundException("The specified data source definition path is invalid.", path);
        }

        private ConfigurationException NewDataSourceDefinitionNotFoundException(string dataSource)
        {
            return Throwable
                .For("The data source definition could not be found.")
                .Add("DataSource", dataSource)
                .As<ConfigurationException>();
        }

        private FileNotFoundException NewInvalidComponentDefinitionPathException(string path)
        {
            return new FileNotFoundException("The specified component path is invalid.", path);
        }

        private ConfigurationException NewDataSourceDirectoryNotFoundException(string dataSource)
        {
            return Throwable
                .For("The data source directory could not be found.")
                .Add("DataSource", dataSource)
                .As<ConfigurationException>();
        }

        private ConfigurationException NewDataSourceConnectorNotFoundException(string dataSource)
        {
            return Throwable
                .For("The data source connector could not be found.")
                .Add("DataSource", dataSource)
                .As<ConfigurationException>();
        }

        private FileNotFoundException NewInvalidDataSourceConnectorPathException(string path)
        {
            return new FileNotFoundException("The specified data source connector path is invalid.", path);
        }

        /// <summary>
        /// Called only after the caller has checked that instance is not null.
        /// </summary>
        private void AssertInstanceHasName(Instance instance)
        {
            if (string.IsNullOrEmpty(instance.Name)) {
                throw NewInstanceMissingNameException();
            }
        }

        private InvalidOperationException NewInstanceMissingNameException()
        {
            return new InvalidOperationException("Instance name is required.");
        }

        private InvalidOperationException NewInstanceNotSpecifiedException(Component component)
        {
            // The component's Type is attached to the exception to identify which component lacked
            // an instance.
            return Throwable
                .For("Component has instances defined but no instance was specified.")
                .Add("Component", component.Type)
                .AsInvalidOperationException();
        }
    }
}
