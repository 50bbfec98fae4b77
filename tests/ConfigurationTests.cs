/*
 * Checks how a project configuration is assembled: the definition, the instance variables and the
 * connections are loaded; where clauses, queries and table patterns are resolved; object entries
 * and snapshot folders are looked up; and connectors are built. It also checks what happens when a
 * file, parameter, instance or configurator is missing. Most tests build a Workspace and inspect
 * what Configure or Locator returns, and the query test drives ProjectConfigQueries on bare
 * Settings. Several tests edit the loaded definition's lists in place and expect later lookups to
 * see those edits. TestConnectionProvider, at the end, is the external configurator that the
 * locator loads by its type name.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using BrareRio.DataAccess;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.DatabaseVersioning.Library.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrareRio.DatabaseVersioning.Library.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ConvertWritesJsonForEachConfiguredXmlDataFile()
        {
            using (var workspace = new Workspace())
            {
                // Convert reads legacy.xml and, judging by the paths checked below, writes JSON
                // into the Data folder of the Legacy component.
                workspace.Run(ProjectOperation.Convert, "legacy.xml", null);

                string data = Path.Combine(workspace.Root, "repository", "Shop", "Components", "Legacy", "Data");
                JObject region = JObject.Parse(File.ReadAllText(Path.Combine(data, "Region.json")));
                Assert.Equal("Region", (string)region["TableName"]);
                // Each record lists its cells as strings of the form [Column]=N'value'; the second
                // record is North America.
                Assert.Equal(new[] { "[RegionCode]=N'NA'", "[Name]=N'North America'" }, region["Records"][1]["ColumnValue"].Select(v => (string)v));
                Assert.False(File.Exists(Path.Combine(data, "Obsolete.json")));
            }
        }

        [Fact]
        public void LoadsDefinitionsInstanceVariablesAndSnapshotFolder()
        {
            using (var workspace = new Workspace())
            {
                ProjectConfiguration configuration = workspace.Configure(ProjectOperation.Import);

                Assert.Equal(workspace.ComponentPath, configuration.ComponentPath);
                // The target connection and the system connection point at different databases,
                // Shop and ShopSystem.
                Assert.Equal("Shop", configuration.ConnectionToUse.Database);
                Assert.Equal("ShopSystem", configuration.SystemConnection.Database);
                List<Variable> variables = configuration.ComponentDefinition.Settings.Variables;
                Assert.Equal("EU", variables.Single(v => v.Name == "Region").Value);
                // Next to the defined Region, the variable list holds _InstanceID with the
                // instance id and _TargetDatabase with the target database name.
                Assert.Equal("R1", variables.Single(v => v.Name == "_InstanceID").Value);
                Assert.Equal("Shop", variables.Single(v => v.Name == "_TargetDatabase").Value);
            }
        }

        [Fact]
        public void WhereClausesResolveQueriesVariablesAndConnections()
        {
            using (var workspace = new Workspace())
            {
                ProjectConfiguration configuration = workspace.Configure(ProjectOperation.Import);
                // Adds a pattern to the loaded definition; GetTableConfig below finds it there, so
                // the lookup reads this same list.
                configuration.ComponentDefinition.Tables.Add(new Pattern
                {
                    Expression = "InstallLog",
                    WhereClause = "[Target] IN ('#Connection.Database#', '#Connection.Shop.Database#', '#Connection.Missing.Database#') AND CategoryID IN (@RegionCategories@)"
                });

                // The Region variable is filled into the Category where clause.
                Assert.Equal("Region = 'EU'", configuration.GetTableConfig("Category").WhereClause);
                // The short Shop connection token and the named one both give Shop. A token naming
                // an unknown connection stays as written. @RegionCategories@ is replaced by the
                // query's text, not by its result.
                Assert.Equal("[Target] IN ('Shop', 'Shop', '#Connection.Missing.Database#') AND CategoryID IN (SELECT CategoryID FROM Category WHERE Region = 'EU')",
                    configuration.GetTableConfig("InstallLog").WhereClause);
                // A table that no pattern matches gives null.
                Assert.Null(configuration.GetTableConfig("Unknown"));
            }
        }

        [Fact]
        public void QueriesReferringToEachOtherResolveAndEndlessOnesAreRefused()
        {
            var settings = new Settings();
            settings.Queries.Add(new Query { Name = "A", Definition = "SELECT 1 WHERE @B@" });
            settings.Queries.Add(new Query { Name = "B", Definition = "2 = 2" });
            // A refers to B, so A's ActiveDefinition gets B's text in place of @B@, while
            // Definition keeps what was given.
            ProjectConfigQueries.PrepareSettingsQueries(settings);
            Assert.Equal("SELECT 1 WHERE 2 = 2", settings.Queries[0].ActiveDefinition);

            settings.Queries.Add(new Query { Name = "C", Definition = "@C@" });
            // C refers to itself, so its expansion would never end; the whole call is refused and
            // the exception's Data names C.
            var exception = Assert.Throws<InvalidOperationException>(() => ProjectConfigQueries.PrepareSettingsQueries(settings));
            Assert.Equal("C", exception.Data["Name"]);
        }

        [Fact]
        public void TablePatternsMatchByWildcardAndMergeShortestFirst()
        {
            using (var workspace = new Workspace())
            {
                ProjectConfiguration configuration = workspace.Configure(ProjectOperation.Import);
                List<Pattern> tables = configuration.ComponentDefinition.Tables;
                // Clearing the list leaves only the four patterns added below, and later
                // GetTableConfig calls read this same list.
                tables.Clear();
                tables.Add(new Pattern { Expression = "*", Include = false, WhereClause = "1 = 0", ExcludeColumns = { "A", "B" } });
                tables.Add(new Pattern { Expression = "Order*", Include = true, WhereClause = "2 = 2", InstallOnlyColumns = { "X" }, IncludeColumns = { "A" } });
                tables.Add(new Pattern { Expression = "*rLines", Include = true, Trim = true, WhereClause = "3 = 3", InstallOnlyColumns = { "Y" } });
                tables.Add(new Pattern { Expression = "*der*", Include = true, WhereClause = "4 = 4" });

                // OrderLines matches all four patterns, applied shortest expression first: * (1
                // character), *der* (5), Order* (6), *rLines (7). The longest sets the where
                // clause 3 = 3 and Trim. Install-only columns add up as X, then Y. A, excluded by
                // * but included by Order*, ends up only among the included columns.
                TableConfig lines = configuration.GetTableConfig("OrderLines");
                Assert.Equal("3 = 3", lines.WhereClause);
                Assert.True(lines.Trim);
                Assert.Equal(new[] { "X", "Y" }, lines.InstallOnlyColumns);
                Assert.Equal(new[] { "A" }, lines.EffectivePattern.IncludeColumns);
                Assert.Equal(new[] { "B" }, lines.EffectivePattern.ExcludeColumns);

                // Matching ignores case: ORDERHEADER matches *, *der* and Order*, and the longest
                // of these, Order*, sets 2 = 2 and includes the table.
                TableConfig header = configuration.GetTableConfig("ORDERHEADER");
                Assert.Equal("2 = 2", header.WhereClause);
                Assert.True(header.ShouldScript);
                // Customer matches only *, which excludes it.
                Assert.False(configuration.GetTableConfig("Customer").ShouldScript);

                // *eader has the same length as Order* but was added later, and its where clause
                // wins; the earlier lookup of ORDERHEADER did not fix the result.
                tables.Add(new Pattern { Expression = "*eader", Include = true, WhereClause = "5 = 5" });
                Assert.Equal("5 = 5", configuration.GetTableConfig("ORDERHEADER").WhereClause);
            }
        }

        [Fact]
        public void ObjectConfigIsTheFirstMatchingEntryOfItsType()
        {
            using (var workspace = new Workspace())
            {
                ProjectConfiguration configuration = workspace.Configure(ProjectOperation.Import);
                // Inserted ahead of the defined procedure entries, so it is the first entry to
                // match uspProductCount.
                configuration.ComponentDefinition.Procedures.Insert(0, new DatabaseObject { Expression = "*Count", ExcludeFromScript = true });

                Assert.True(configuration.TryGetObjectConfig("uspProductCount", DbObjectType.Procedure, out DatabaseObject procedure));
                Assert.True(procedure.ExcludeFromScript);
                // VPRODUCT is matched by v* regardless of case.
                Assert.True(configuration.TryGetObjectConfig("VPRODUCT", DbObjectType.View, out DatabaseObject view));
                Assert.Equal("v*", view.Expression);
                // No Function entry matches the name, so the lookup fails.
                Assert.False(configuration.TryGetObjectConfig("uspProductCount", DbObjectType.Function, out _));
            }
        }

        [Fact]
        public void MissingParameterOrInstanceIsReported()
        {
            using (var workspace = new Workspace())
            {
                ProjectConfiguration instanceIdAsRegion = workspace.Configure(ProjectOperation.Import);
                instanceIdAsRegion.Instance.Variables.Clear();
                // With the instance variables cleared, Region takes the instance id, R1.
                Assert.Equal("R1", instanceIdAsRegion.ComponentDefinition.Settings.Variables.Single(v => v.Name == "Region").Value);

                ProjectConfiguration withoutRegion = workspace.Configure(ProjectOperation.Import);
                withoutRegion.Instance.Variables.Clear();
                withoutRegion.Instance.InstanceID = null;
                // With neither a Region variable nor an instance id, reading ComponentDefinition
                // throws, and the exception's Data names the missing parameter.
                var missing = Assert.Throws<ConfigurationException>(() => withoutRegion.ComponentDefinition);
                Assert.Equal("Region", missing.Data["Parameter"]);

                ResourceLocator locator = workspace.Locator();
                var noInstance = new ProjectConfiguration(ProjectOperation.Import, locator.GetDataSourceDefinition("Shop"),
                    new Component { Type = "Catalog" }, null, locator);
                // A component that has only a type and no instance cannot produce its definition.
                Assert.Throws<ConfigurationException>(() => noInstance.ComponentDefinition);

                var unnamed = new ProjectConfiguration(ProjectOperation.Import, locator.GetDataSourceDefinition("Shop"), workspace.Component(), null, locator);
                // Without an instance, ComponentPath throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => unnamed.ComponentPath);
            }
        }

        [Fact]
        public void SnapshotFoldersFollowSnapshotBaselineAndInstance()
        {
            using (var workspace = new Workspace())
            {
                ResourceLocator locator = workspace.Locator();
                Component component = workspace.Component();
                Instance retail = component.Instances[0];
                string components = Path.Combine(workspace.Root, "repository", "Shop", "Components");

                // Without snapshot paths, the folder sits under the repository's Components
                // folder: Catalogs then the instance name Retail, or, for a component without an
                // instance, a single folder named after its type, Legacy.
                Assert.Equal(Path.Combine(components, "Catalogs", "Retail"), locator.GetComponentSnapshotDirectory(component, retail, ProjectOperation.Import));
                Assert.Equal(Path.Combine(components, "Legacy"), locator.GetComponentSnapshotDirectory(new Component { Type = "Legacy" }, null, ProjectOperation.Import));

                component.SnapshotPath = "/snapshots/current";
                component.BaselinePath = "/snapshots/baseline";
                // Export uses SnapshotPath and Baseline uses BaselinePath in place of the
                // repository folder, each followed by the instance name.
                Assert.Equal(Path.Combine("/snapshots/current", "Retail"), locator.GetComponentSnapshotDirectory(component, retail, ProjectOperation.Export));
                Assert.Equal(Path.Combine("/snapshots/baseline", "Retail"), locator.GetComponentSnapshotDirectory(component, retail, ProjectOperation.Baseline));
            }
        }

        [Fact]
        public void DefinitionFileAndConnectorFileFallBackToDefaultsWithAWarning()
        {
            using (var workspace = new Workspace())
            {
                string definition = Path.Combine(workspace.Root, "Other.xml");
                // Copies the definition with the view pattern changed to x*, so the Views entry
                // shows which file was read.
                File.WriteAllText(definition, File.ReadAllText(Path.Combine(workspace.Root, "repository", "Shop", "Definitions", "Catalog.xml"))
                    .Replace("<View Expression=\"v*\" />", "<View Expression=\"x*\" />"));
                ResourceLocator locator = workspace.Locator();
                DataSourceDefinition dataSource = locator.GetDataSourceDefinition("Shop");
                // Points the connector file at a file that does not exist.
                dataSource.Settings.DatabaseConfigFile = Path.Combine(workspace.Root, "missing.xml");
                Component component = workspace.Component();
                component.DefinitionFile = definition;

                var configuration = new ProjectConfiguration(ProjectOperation.Import, dataSource, component, component.Instances[0], locator);
                // The definition comes from the component's own DefinitionFile.
                Assert.Equal("x*", configuration.ComponentDefinition.Views.Single().Expression);
                // Even without its connector file, the data source still connects to Shop, and a
                // warning is traced.
                Assert.Equal("Shop", configuration.ConnectionToUse.Database);
                Assert.Contains(workspace.Tracer.Lines, line => line.StartsWith("WARNING: The connector path"));

                component.DefinitionFile = Path.Combine(workspace.Root, "missing-definition.xml");
                var fallback = new ProjectConfiguration(ProjectOperation.Import, dataSource, component, component.Instances[0], locator);
                // When the component's DefinitionFile is missing, the definition falls back to one
                // whose view pattern is v*, as in the repository's Catalog.xml.
                Assert.Equal("v*", fallback.ComponentDefinition.Views.Single().Expression);

                // Without an external configurator, a data source that has no connector throws
                // ConfigurationException.
                Assert.Throws<ConfigurationException>(() => locator.GetDataSourceConnector("Elsewhere"));
            }
        }

        [Fact]
        public void ExternalConfiguratorNamedByTheCallerBuildsTheConnector()
        {
            using (var workspace = new Workspace())
            {
                // A connector that leaves the connection details for database Shop to an external
                // configurator.
                File.WriteAllText(Path.Combine(workspace.Root, "connectors", "Shop.xml"),
                    "<DataSourceConnector><ExternalConfig Active=\"true\" Database=\"Shop\" /></DataSourceConnector>");
                ResourceLocator locator = workspace.Locator();
                // The configurator is named by its assembly-qualified type name;
                // TestConnectionProvider below plays that part.
                locator.ExternalConfiguratorTypeName = typeof(TestConnectionProvider).AssemblyQualifiedName;

                DataSourceConnector connector = locator.GetDataSourceConnector("Shop");
                // Shop_Resolved shows that the provider's Load ran before ResolveDatabaseName,
                // which returns the name unchanged until then.
                Assert.Equal("Shop_Resolved", connector.TargetConnection.ConnectionString.Database);
                Assert.Equal("server-from-provider", connector.SourceConnection.ConnectionString.Server);
                // The system connection comes from the parameterless GetConnectionInfo, which
                // returns the provider itself with defaultdb.
                Assert.Equal("defaultdb", connector.SystemConnection.ConnectionString.Database);
                // Source and target are the same object.
                Assert.Same(connector.SourceConnection, connector.TargetConnection);

                // With a configurator set, a name that has no connector file still gets a
                // connector, unlike the ConfigurationException in the fallback test.
                DataSourceConnector synthesized = locator.GetDataSourceConnector("Elsewhere");
                Assert.Equal("Elsewhere_Resolved", synthesized.TargetConnection.ConnectionString.Database);

                locator.ExternalConfiguratorTypeName = null;
                // Without a type name, the active ExternalConfig cannot be served, and
                // InvalidOperationException is thrown.
                Assert.Throws<InvalidOperationException>(() => locator.GetDataSourceConnector("Shop"));
            }
        }

        /// <summary>
        /// Serves as both the provider and the connection details it hands out.
        /// </summary>
        public sealed class TestConnectionProvider : IConnectionInfoProvider, IConnectionInfo
        {
            private string m_Database = "defaultdb";
            private bool m_Loaded;

            public string Database => m_Database;
            public string HostName => "server-from-provider";
            public string UserID => "user";
            public string Password => "secret";

            public void Load()
            {
                m_Loaded = true;
            }

            /// <summary>
            /// Appends _Resolved only once Load has run.
            /// </summary>
            public string ResolveDatabaseName(string database) => m_Loaded ? database + "_Resolved" : database;

            public IConnectionInfo GetConnectionInfo() => this;

            /// <summary>
            /// Returns a fresh object for the given database; that object has not been loaded, so
            /// its own ResolveDatabaseName leaves names unchanged.
            /// </summary>
            public IConnectionInfo GetConnectionInfo(string database) => new TestConnectionProvider { m_Database = database };
        }
    }
}
