/*
 * Exercises importing a component folder into a new database, and the parts the import relies on.
 * Those parts are table scripts run by statement kind, script files split into batches at GO
 * lines, and object creation retried over several passes. Results are checked through
 * workspace.Rows and through the schema of a DbContext opened on the database. From the expected
 * values, Rows gives each row as its columns joined by '|', with NULL for a null and nothing for
 * an empty string.
 */
using System;
using System.IO;
using System.Linq;
using BrareRio.DataAccess;
using BrareRio.DataAccess.Schema;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Import;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.Utilities.Diagnostics.Tracing;
using Xunit;

namespace BrareRio.DatabaseVersioning.Library.Tests
{
    public class ImportTests
    {
        [Fact]
        public void ImportBuildsTheDatabaseFromTheComponentFolder()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);

                Assert.Equal(new[] { "1|Books|EU|True", "2|Music|EU|False" }, workspace.Rows("SELECT * FROM [Category] ORDER BY [CategoryID]"));
                // Row 11's NULL Notes and row 20's empty Notes come back distinct, matching the
                // placeholders the export tests expect.
                Assert.Equal(new[] { "10|12.50|First edition", "11|30.00|NULL", "20|0.00|" }, workspace.Rows("SELECT [ProductID], [Price], [Notes] FROM [Product] ORDER BY [ProductID]"));
                Assert.Equal(new[] { "Currency|EUR" }, workspace.Rows("SELECT * FROM [Setting]"));
                // The pre- and post-install steps each write one row, in that order, with region
                // EU and target Shop.
                Assert.Equal(new[] { "pre-install|EU|Shop", "post-install|EU|Shop" }, workspace.Rows("SELECT [Step], [Region], [Target] FROM [InstallLog] ORDER BY [InstallLogID]"));
                Assert.Equal(new[] { "10|BK-001", "11|BK-002" }, workspace.Rows("SELECT [ProductID], [Code] FROM [vActiveProduct]"));

                using (DbContext context = workspace.Context())
                {
                    DataSourceSchema schema = context.TransactionSchema;
                    Assert.Equal(new[] { "ProductID" }, schema.GetTableByName("Product").PrimaryKeyColumnNames);
                    Assert.True(schema.GetTableByName("Category").HasAutoIncrementingColumn);
                    // The column default is read from the schema as its bare value, here "1".
                    Assert.Equal("1", schema.GetTableByName("Category").GetColumnByName("IsActive").GetColumnDefault().Value);
                    Assert.Equal(new[] { "FK_Product_Category" }, schema.FindForeignKeys().Select(k => k.Name));
                    Assert.Equal(new[] { "CK_Product_Price" }, schema.FindChecks().Select(k => k.Name));
                    // Only enabled indexes are counted, so a disabled index would not appear here.
                    Assert.Equal(new[] { "IX_Product_Code" }, schema.FindIndexes().Where(i => i.Enabled).Select(i => i.Name));
                    Assert.Equal(new[] { "trProduct_Audit" }, schema.FindTriggers().Select(t => t.Name));
                    Assert.Equal(new[] { "vActiveProduct", "vProduct" }, schema.GetViewNames().OrderBy(n => n));
                    Assert.Equal(new[] { "uspProductCount" }, schema.GetProcedureNames());
                    Assert.Equal(new[] { "fnPriceWithTax" }, schema.GetFunctionNames());
                    Assert.Contains("[Shop].[dbo].[Product]", schema.FindSynonyms().Single().Definition);
                }
            }
        }

        [Fact]
        public void ImportRefusesANonEmptyDatabaseUnlessDeleteIfExistsAndReusesAnEmptyOne()
        {
            using (var workspace = new Workspace())
            {
                // The database exists before the import and holds only a view; the import still
                // goes ahead and keeps the view.
                workspace.Query("CREATE DATABASE [Shop]", "master");
                workspace.Query("CREATE VIEW [vKeep] AS SELECT 1 AS [One]");
                workspace.Run(ProjectOperation.Import);
                Assert.Equal(new[] { "1" }, workspace.Rows("SELECT [One] FROM [vKeep]"));

                workspace.Query("DELETE FROM [Setting]");
                // Once Setting has been emptied, a second import refuses the database. The
                // following check shows the rows were left untouched.
                Assert.Throws<DatabaseStateException>(() => workspace.Run(ProjectOperation.Import));
                Assert.Empty(workspace.Rows("SELECT * FROM [Setting]"));
            }

            using (var workspace = new Workspace(deleteIfExists: true))
            {
                workspace.Run(ProjectOperation.Import);
                workspace.Query("DELETE FROM [Setting]");
                // With deleteIfExists the database is rebuilt rather than refused. Setting gets
                // its row back and InstallLog holds 2 rows, not 4, so the earlier contents were
                // not kept.
                workspace.Run(ProjectOperation.Import);
                Assert.Equal(new[] { "Currency|EUR" }, workspace.Rows("SELECT * FROM [Setting]"));
                Assert.Equal(new[] { "2" }, workspace.Rows("SELECT COUNT(*) FROM [InstallLog]"));
            }
        }

        [Fact]
        public void ImportFailureLeavesTheNewDatabaseWithoutTables()
        {
            using (var workspace = new Workspace())
            {
                // Named 02, so it sorts after the existing post-install step and fails only after
                // the tables and data are in place.
                File.WriteAllText(Path.Combine(workspace.ComponentPath, "PostInstallSteps", "02.Broken.sql"), "INSERT INTO [Missing] ([A]) VALUES (1)");
                Assert.ThrowsAny<Exception>(() => workspace.Run(ProjectOperation.Import));
                // After the failure the Shop database still exists but has no tables at all.
                Assert.Equal(new[] { "0" }, workspace.Rows("SELECT COUNT(*) FROM [sys].[tables]"));
            }
        }

        [Fact]
        public void DropDatabaseDropsTheTargetAndIgnoresAMissingOne()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                workspace.Run(ProjectOperation.DropDatabase);
                // DB_ID gives NULL for a database that doesn't exist; COALESCE turns that into 0.
                Assert.Equal(new[] { "0" }, workspace.Rows("SELECT COALESCE(DB_ID('Shop'), 0)", "master"));

                // A second drop with no database present must not throw.
                workspace.Run(ProjectOperation.DropDatabase);
            }
        }

        [Fact]
        public void TableScriptIsSplitIntoTablePrimaryKeyDefaultsAndConstraints()
        {
            using (var workspace = new Workspace())
            {
                string file = Path.Combine(workspace.Root, "Order.sql");
                // A GO plus newline prefix, so the joined file places each GO on its own line
                // before the next statement.
                string go = "GO" + Environment.NewLine;
                File.WriteAllText(file, string.Join(Environment.NewLine,
                    "SET ANSI_NULLS ON", "GO",
                    "CREATE TABLE [dbo].[Order](", "\t[OrderID] [int] NOT NULL,", "\t[Total] [money] NOT NULL", ") ON [PRIMARY]", "GO",
                    "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [PK_Order] PRIMARY KEY CLUSTERED ([OrderID] ASC)", go +
                    "ALTER TABLE [dbo].[Order] ADD  CONSTRAINT [DF_Order_Total]  DEFAULT ((0)) FOR [Total]", go +
                    "CREATE NONCLUSTERED INDEX [IX_Order_Total] ON [dbo].[Order] ([Total] ASC)", "GO"));
                workspace.Query("CREATE DATABASE [Shop]", "master");

                var script = new TableObjectScript(new NullTracer(), file);
                using (DbContext context = workspace.Context())
                {
                    // Each call runs only its own kind of statement. The executed order below
                    // follows the call order (table, default, primary key, index), not the order
                    // in the file.
                    script.CreateTable(context);
                    script.CreateDefaults(context);
                    script.CreatePrimaryKey(context);
                    script.CreateConstraintsAndIndexes(context);

                    // Each event text holds a prefix ending in " : "; the statement is taken after
                    // it. SET ANSI_NULLS never appears among the first four statements.
                    string[] executed = context.ExecutedEvents.Select(e => e.Substring(e.IndexOf(" : ") + 3).Trim()).ToArray();
                    // The CREATE TABLE lines are rejoined without line breaks into one statement.
                    Assert.Equal("CREATE TABLE [dbo].[Order](\t[OrderID] [int] NOT NULL,\t[Total] [money] NOT NULL) ON [PRIMARY]", executed[0]);
                    Assert.StartsWith("ALTER TABLE [dbo].[Order] ADD  CONSTRAINT [DF_Order_Total]", executed[1]);
                    Assert.StartsWith("ALTER TABLE [dbo].[Order] ADD CONSTRAINT [PK_Order]", executed[2]);
                    Assert.StartsWith("CREATE NONCLUSTERED INDEX", executed[3]);
                    Assert.Equal(new[] { "OrderID" }, context.TransactionSchema.GetTableByName("Order").PrimaryKeyColumnNames);
                }

                File.AppendAllText(file, Environment.NewLine + "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [PK_Again] PRIMARY KEY ([Total])" + Environment.NewLine + go);
                // The constructor rejects a file with two primary keys for one table and names
                // that table in the exception's Data.
                var twice = Assert.Throws<InvalidOperationException>(() => new TableObjectScript(new NullTracer(), file));
                Assert.Equal("[dbo].[Order]", twice.Data["Table"]);
            }
        }

        [Fact]
        public void ScriptFilesAreSplitIntoBatchesAtGoLinesAndSentThroughSpExecuteSql()
        {
            using (var workspace = new Workspace())
            {
                File.WriteAllText(Path.Combine(workspace.ComponentPath, "Database", "02.Options.sql"), string.Join(Environment.NewLine,
                    "SET ANSI_NULLS ON", "go  ", "", "  GO", "PRINT 'it''s {@cb_TargetDbName}'", "SET NOCOUNT ON"));
                ProjectConfiguration configuration = workspace.Configure(ProjectOperation.Import);
                var engine = new DatabaseScriptsExecutionEngine(configuration);
                using (DbContext context = workspace.Context("master"))
                {
                    engine.ExecuteScript(context, Path.Combine(workspace.ComponentPath, "Database", "02.Options.sql"));
                    string[] executed = context.ExecutedEvents.Select(e => e.Substring(e.IndexOf(" : ") + 3)).ToArray();
                    // Two batches run from three GO-separated parts, since the empty one is
                    // dropped.
                    Assert.Equal(2, executed.Length);
                    Assert.Equal("sp_executesql N' SET ANSI_NULLS ON" + Environment.NewLine + " '", executed[0]);
                    // The placeholder is replaced with Shop before the batch is quoted. The
                    // source's doubled quote is doubled again for the sp_executesql literal,
                    // giving four.
                    Assert.Equal("sp_executesql N' PRINT ''it''''s Shop''" + Environment.NewLine + "SET NOCOUNT ON" + Environment.NewLine + " '", executed[1]);
                }

                Directory.Delete(Path.Combine(workspace.ComponentPath, "Database"), true);
                // Build requires the Database folder and throws InvalidOperationException when it
                // is gone.
                Assert.Throws<InvalidOperationException>(() => engine.Build(workspace.Context("master")));
            }
        }

        [Fact]
        public void ObjectsAreCreatedInPassesUntilNoneIsLeftOrNoPassHelps()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                // vCheapProduct depends on vActiveProduct; aOrphan references a table that doesn't
                // exist and sorts before the other views.
                File.WriteAllText(Path.Combine(workspace.ComponentPath, "Views", "vCheapProduct.sql"),
                    "--DO NOT DELETE THIS OR THE FOLLOWING LINE --\n--vCheapProduct\nCREATE VIEW [dbo].[vCheapProduct] AS SELECT [Code] FROM [dbo].[vActiveProduct] WHERE [Price] < 20");
                File.WriteAllText(Path.Combine(workspace.ComponentPath, "Views", "aOrphan.sql"),
                    "--DO NOT DELETE THIS OR THE FOLLOWING LINE --\n--aOrphan\nCREATE VIEW [dbo].[aOrphan] AS SELECT [A] FROM [dbo].[Missing]");
                ProjectConfiguration configuration = workspace.Configure(ProjectOperation.Update);

                using (DbContext context = workspace.Context())
                {
                    // Creation goes on in passes. The failure is reported only when a pass creates
                    // nothing, as one AggregateException holding the single remaining error.
                    var failure = Assert.Throws<AggregateException>(() => new ObjectGenerationManager(configuration).GenerateObjects(context));
                    Assert.Contains("Missing", Assert.Single(failure.InnerExceptions).Message);
                    // The dependent view was still created, even though the orphan failed.
                    Assert.Equal(new[] { "BK-001" }, workspace.Rows("SELECT [Code] FROM [vCheapProduct]"));
                }
            }
        }
    }
}
