/*
 * Exercises the export side against a throwaway workspace. Most tests first import the sample
 * component to build a database. They then change the configuration or rows and check what export
 * writes: the JSON data files, the SQL object scripts or the data-diff delta script. Each test
 * wraps its Workspace in a using block. The last tests call the serialization helpers directly:
 * column value pairs, statement interpolation, database name substitution and grouping records by
 * their split value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.DataSerialization;
using BrareRio.DatabaseVersioning.Library.Export;
using BrareRio.DatabaseVersioning.Library.Utilities.Text;
using BrareRio.DataAccess.Schema;
using Newtonsoft.Json.Linq;
using Xunit;
using Record = BrareRio.DatabaseVersioning.Library.DataSerialization.Record;

namespace BrareRio.DatabaseVersioning.Library.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Reads a record's ColumnValue array as plain strings. Each entry is one column pair such
        /// as [CategoryID]=1, so an assertion can compare a whole record, in column order, with one
        /// array.
        /// </summary>
        private static string[] Values(JToken record) => record["ColumnValue"].Select(v => (string)v).ToArray();

        [Fact]
        public void ExportWritesConfiguredDataAndObjectsFromTheSourceDatabase()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                // Configure hands back the export configuration so its component definition can be
                // edited first. The edited object goes straight to DatabaseImporterExporter rather
                // than through workspace.Run.
                ProjectConfiguration configuration = workspace.Configure(ProjectOperation.Export);
                ComponentDefinition definition = configuration.ComponentDefinition;
                // The Category.json assertions show this narrows Category records to the key plus
                // IsActive. IsActive then appears only on row 2, because row 1 holds the column
                // default of 1 and default values are left out.
                definition.Tables.Single(p => p.Expression == "Category").IncludeColumns.Add("IsActive");
                // Product records lose Code, so record 11 below runs ProductID, CategoryID, Name,
                // Price, Notes.
                definition.Tables.Single(p => p.Expression == "Product").ExcludeColumns.Add("Code");
                // These three entries go at the front of their lists. Their effects are checked
                // further down: a stub file for vActiveProduct, no procedure scripts, and a
                // fnPriceWithTax script.
                definition.Views.Insert(0, new DatabaseObject { Expression = "vActive*", StubObject = true });
                definition.Procedures.Insert(0, new DatabaseObject { Expression = "usp*", ExcludeFromScript = true });
                definition.Functions.Insert(0, new DatabaseObject { Expression = "fn*", OverridingDefinition = "create function [dbo].[fnPriceWithTax] () returns int as begin return 0 end" });

                new DatabaseImporterExporter(configuration).ExecuteImportExport();

                string data = Path.Combine(workspace.ComponentPath, "Data");
                JObject category = JObject.Parse(File.ReadAllText(Path.Combine(data, "Category.json")));
                Assert.Equal(new[] { "[CategoryID]=1" }, Values(category["Records"][0]));
                Assert.Equal(new[] { "[CategoryID]=2", "[IsActive]=0" }, Values(category["Records"][1]));
                // The data file carries the table's WhereClause and an identity-insert flag;
                // import tests show Category has an auto-incrementing column.
                Assert.Equal("Region = 'EU'", (string)category["WhereClause"]);
                Assert.True((bool)category["RequiresIdentityInsert"]);

                JObject product = JObject.Parse(File.ReadAllText(Path.Combine(data, "Product.json")));
                // Strips the [ProductID]= prefix from each record's first pair, so the record
                // order reads as plain ids: 10, 11, 20.
                Assert.Equal(new[] { "10", "11", "20" }, product["Records"].Select(r => Values(r)[0].Substring("[ProductID]=".Length)));
                // Row 11 shows the value formats: strings are N-prefixed literals, money keeps two
                // decimals, and a NULL Notes becomes the {@cb_null} placeholder.
                Assert.Equal(new[] { "[ProductID]=11", "[CategoryID]=1", "[Name]=N'Versioning Databases'", "[Price]=30.00", "[Notes]={@cb_null}" }, Values(product["Records"][1]));
                // Row 20 holds an empty Notes string, which is written as {@cb_emptystring} so it
                // stays distinct from NULL.
                Assert.Equal("[Notes]={@cb_emptystring}", Values(product["Records"][2]).Last());
                // Column defaults are exported beside the records; Price's default of 0 is the
                // reason zero prices are left out of records.
                Assert.Contains(product["Defaults"], d => (string)d["Key"] == "Price" && (string)d["Value"] == "0");
                Assert.False(File.Exists(Path.Combine(data, "InstallLog.json")));

                string stub = File.ReadAllText(Path.Combine(workspace.ComponentPath, "Views", "vActiveProduct.sql"));
                // Line endings are normalized before comparing, so the check passes whether the
                // file was written with CRLF or LF.
                Assert.StartsWith("--DO NOT DELETE THIS OR THE FOLLOWING LINE --\n--vActiveProduct\nCREATE VIEW [dbo].[vActiveProduct]", stub.Replace("\r\n", "\n"));
                // The stub view keeps the real view's column list but selects constants: 1 for the
                // int key and '1' for the Code text column.
                Assert.Contains("1 AS [ProductID]", stub);
                Assert.Contains("'1' AS [Code]", stub);
                // WHERE 1 = 0 makes the stub return no rows while still exposing the columns, so
                // objects that reference it can be created.
                Assert.Contains("WHERE  1 = 0", stub);
                string view = File.ReadAllText(Path.Combine(workspace.ComponentPath, "Views", "vProduct.sql"));
                // The source database name in a full view definition is replaced by the
                // {@cb_TargetDbName} placeholder, for the join tables as well.
                Assert.Contains("FROM   [{@cb_TargetDbName}].[dbo].[Product] AS p", view);
                Assert.Contains("JOIN\n       [{@cb_TargetDbName}].[dbo].[Category] AS c\n       ON c.[CategoryID] = p.[CategoryID]", view.Replace("\r\n", "\n"));
                Assert.Empty(Directory.GetFiles(Path.Combine(workspace.ComponentPath, "Procedures")));
                Assert.Contains("RETURNS INT", File.ReadAllText(Path.Combine(workspace.ComponentPath, "Functions", "fnPriceWithTax.sql")));
            }
        }

        [Fact]
        public void ASplitTableIsWrittenAsAPropertiesFileAndOneFilePerGroup()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                // ProductsByCategory is a split definition that groups Product rows by category.
                // The file checks below show the groups are Books and Music.
                workspace.ExportSplit(ComponentDataTests.ProductsByCategory);

                string data = Path.Combine(workspace.ComponentPath, "Data");
                JObject properties = JObject.Parse(File.ReadAllText(Path.Combine(data, "Product.json")));
                // With splitting, Product.json becomes a properties file: it keeps Defaults but
                // has no Records of its own.
                Assert.Empty(properties["Records"]);
                Assert.NotEmpty(properties["Defaults"]);
                JObject books = JObject.Parse(File.ReadAllText(Path.Combine(data, "Categories", "Books", "Product.json")));
                // Each group file holds only TableName and Records. Names are sorted on both sides
                // so property order doesn't matter.
                Assert.Equal(new[] { "TableName", "Records" }.OrderBy(n => n), books.Properties().Select(p => p.Name).OrderBy(n => n));
                Assert.Equal(2, books["Records"].Count());
                Assert.Single(JObject.Parse(File.ReadAllText(Path.Combine(data, "Categories", "Music", "Product.json")))["Records"]);

                workspace.Query("DELETE FROM [Product]");
                // Install reads the group files back after the table is emptied, giving all three
                // rows, 10 and 11 from Books and 20 from Music.
                workspace.Run(ProjectOperation.Install);
                Assert.Equal(new[] { "10", "11", "20" }, workspace.Rows("SELECT [ProductID] FROM [Product] ORDER BY [ProductID]"));
            }
        }

        [Fact]
        public void ExportThenImportIntoANewDatabaseGivesTheSameRows()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                // Adds a row that holds a doubled quote and a NULL, so the round trip covers quote
                // escaping and the null placeholder.
                workspace.Query("INSERT INTO [Product] ([ProductID], [CategoryID], [Code], [Name], [Price], [Notes]) VALUES (12, 1, 'BK-003', 'It''s new', 8.25, NULL)");
                workspace.Query("UPDATE [Category] SET [Name] = 'Audio', [IsActive] = 1 WHERE [CategoryID] = 2");
                workspace.Run(ProjectOperation.Export);

                // Later runs are pointed at a database named Copy, so the next Import builds a
                // second database from the files just exported.
                workspace.Retarget("Copy");
                workspace.Run(ProjectOperation.Import);

                foreach (string table in new[] { "Category", "Product", "Setting" })
                {
                    // Setting is keyed by SettingName; the other tables by <Table>ID. Ordering by
                    // key makes the row-by-row comparison stable.
                    string sql = $"SELECT * FROM [{table}] ORDER BY [{(table == "Setting" ? "SettingName" : table + "ID")}]";
                    Assert.Equal(workspace.Rows(sql), workspace.Rows(sql, "Copy"));
                }
                // The copied view already sees the inserted row 12, showing that views are built
                // after the data is loaded.
                Assert.Equal(new[] { "10", "11", "12" }, workspace.Rows("SELECT [ProductID] FROM [vActiveProduct]", "Copy"));
            }
        }

        [Fact]
        public void AnIncludedTableWithoutWhereClauseIsExportedAndUpgradedWhole()
        {
            using (var workspace = new Workspace())
            {
                string definition = Path.Combine(workspace.Root, "repository", "Shop", "Definitions", "Catalog.xml");
                // Removes InstallOnly and the 1 = 1 WhereClause from the definition file, so
                // Setting is exported as an ordinary included table with no filter.
                File.WriteAllText(definition, File.ReadAllText(definition).Replace(" InstallOnly=\"true\"", "").Replace("<WhereClause>1 = 1</WhereClause>", ""));
                workspace.Run(ProjectOperation.Import);
                workspace.Query("INSERT INTO [Setting] ([SettingName], [Value]) VALUES ('Locale', 'de')");
                workspace.Run(ProjectOperation.Export);

                JObject setting = JObject.Parse(File.ReadAllText(Path.Combine(workspace.ComponentPath, "Data", "Setting.json")));
                // With no WhereClause the data file carries JSON null rather than an empty string.
                Assert.Equal(JTokenType.Null, setting["WhereClause"].Type);
                // Two records: the imported Currency row and the Locale row added before the
                // export.
                Assert.Equal(2, setting["Records"].Count());

                workspace.Query("INSERT INTO [Setting] ([SettingName], [Value]) VALUES ('Extra', 'x')");
                workspace.Run(ProjectOperation.Upgrade);
                // Upgrade makes the table match the data file as a whole: Extra was not exported,
                // so it is gone afterwards.
                Assert.Equal(new[] { "Currency|EUR", "Locale|de" }, workspace.Rows("SELECT * FROM [Setting] ORDER BY [SettingName]"));
            }
        }

        [Fact]
        public void DataDiffWritesTheStatementsForEachDifferenceAndNothingWithout()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                workspace.Run(ProjectOperation.Export);
                string delta = Path.Combine(workspace.ComponentPath, "Data", "delta.sql");

                // Right after an export the database matches the data files, so DataDiff writes no
                // delta file.
                workspace.Run(ProjectOperation.DataDiff);
                Assert.False(File.Exists(delta));

                // One change of each kind follows: text and bit updates, NULL-to-empty and
                // empty-to-NULL on Notes, an insert and a delete. Six changes in all, which the
                // count check below relies on.
                workspace.Query("UPDATE [Category] SET [Name] = 'Old Books' WHERE [CategoryID] = 1");
                workspace.Query("UPDATE [Category] SET [IsActive] = 1 WHERE [CategoryID] = 2");
                workspace.Query("UPDATE [Product] SET [Notes] = '' WHERE [ProductID] = 10");
                workspace.Query("UPDATE [Product] SET [Notes] = NULL WHERE [ProductID] = 20");
                workspace.Query("INSERT INTO [Product] ([ProductID], [CategoryID], [Code], [Name], [Price], [Notes]) VALUES (50, 2, 'MU-050', 'Loud Tunes', 5, '')");
                workspace.Query("DELETE FROM [Product] WHERE [ProductID] = 11");
                workspace.Run(ProjectOperation.DataDiff);

                // Lines are trimmed and blank ones dropped, so the checks ignore the script's
                // indentation and spacing.
                string[] lines = File.ReadAllLines(delta).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                Assert.Contains("UPDATE [Category] SET [Name] = N'Old Books' WHERE [CategoryID] = 1", lines);
                Assert.Contains("UPDATE [Category] SET [IsActive] = 1 WHERE [CategoryID] = 2", lines);
                // The empty string is written as '' and NULL as the NULL keyword, so the two stay
                // distinct in the delta.
                Assert.Contains("UPDATE [Product] SET [Notes] = '' WHERE [ProductID] = 10", lines);
                Assert.Contains("UPDATE [Product] SET [Notes] = NULL WHERE [ProductID] = 20", lines);
                // The INSERT lists every column in alphabetical order and formats values by type:
                // N'' for text, two decimals for money.
                Assert.Contains("INSERT INTO [Product] ([CategoryID], [Code], [Name], [Notes], [Price], [ProductID]) VALUES (2, N'MU-050', N'Loud Tunes', '', 5.00, 50)", lines);
                Assert.Contains("DELETE FROM [Product] WHERE [ProductID] = 11", lines);
                // Position of the transaction block, used to check what runs before and after it.
                int begin = System.Array.IndexOf(lines, "BEGIN TRANSACTION"), commit = System.Array.IndexOf(lines, "COMMIT TRANSACTION");
                // Constraints and the Product index are switched off before the transaction, so
                // the data statements can run in any order without tripping checks or the unique
                // index.
                Assert.Contains("ALTER TABLE [Category] NOCHECK CONSTRAINT ALL", lines.Take(begin));
                Assert.Contains("ALTER INDEX [IX_Product_Code] ON [Product] DISABLE", lines.Take(begin));
                // After the commit, constraints are re-checked WITH CHECK and the index is
                // rebuilt, so bad data would fail there.
                Assert.Contains("ALTER TABLE [Category] WITH CHECK CHECK CONSTRAINT ALL", lines.Skip(commit));
                Assert.Contains("ALTER INDEX [IX_Product_Code] ON [Product] REBUILD", lines.Skip(commit));
                Assert.Equal(6, lines.Count(l => l.StartsWith("UPDATE") || l.StartsWith("INSERT") || l.StartsWith("DELETE")));

                // On a database that holds the data files' rows, the statements give the source's rows.
                workspace.Retarget("Copy");
                workspace.Run(ProjectOperation.Import);
                // Runs only the statements between BEGIN and COMMIT. The Take count, commit -
                // begin - 1, excludes both marker lines.
                workspace.Query(string.Join("\n", lines.Skip(begin + 1).Take(commit - begin - 1)), "Copy");
                foreach (string sql in new[] { "SELECT * FROM [Category] ORDER BY [CategoryID]", "SELECT * FROM [Product] ORDER BY [ProductID]" })
                    Assert.Equal(workspace.Rows(sql), workspace.Rows(sql, "Copy"));
            }
        }

        [Fact]
        public void ColumnValuePairsUsePlaceholdersAndLeaveOutDefaults()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                using (var context = workspace.Context())
                {
                    Table category = context.TransactionSchema.GetTableByName("Category");
                    Table product = context.TransactionSchema.GetTableByName("Product");
                    string pair;

                    // TryGetValuePair returns false when the value equals the column default.
                    // IsActive defaults to 1, so true is left out and false gives [IsActive]=0.
                    Assert.False(category.GetColumnByName("IsActive").TryGetValuePair(true, out pair));
                    Assert.True(category.GetColumnByName("IsActive").TryGetValuePair(false, out pair));
                    Assert.Equal("[IsActive]=0", pair);
                    Assert.True(product.GetColumnByName("Notes").TryGetValuePair(System.DBNull.Value, out pair));
                    Assert.Equal("[Notes]={@cb_null}", pair);
                    Assert.True(product.GetColumnByName("Notes").TryGetValuePair("", out pair));
                    Assert.Equal("[Notes]={@cb_emptystring}", pair);
                    // A single quote is doubled inside the N'' literal.
                    Assert.True(product.GetColumnByName("Name").TryGetValuePair("O'Neil", out pair));
                    Assert.Equal("[Name]=N'O''Neil'", pair);
                    // Price defaults to 0, so 0 is left out. ProductID has no default, so 0 still
                    // produces a pair.
                    Assert.False(product.GetColumnByName("Price").TryGetValuePair(0, out pair));
                    Assert.True(product.GetColumnByName("ProductID").TryGetValuePair(0, out pair));
                }
            }
        }

        [Fact]
        public void StatementsAndDefinitionsGetTheirNamesReplaced()
        {
            // !name! marks a column. It is qualified with the given table name and bracketed, and
            // a name that is already bracketed keeps its brackets.
            Assert.Equal("SELECT [T].[Id] + [T].[Order Date] FROM X",
                StatementInterpolator.InterpolateStatementWithColumnNamesFromTable("SELECT !Id! + ![Order Date]! FROM X", "T"));
            // A whitespace-only statement is rejected with ArgumentNullException.
            Assert.Throws<System.ArgumentNullException>(() => StatementInterpolator.InterpolateStatementWithColumnNamesFromTable(" ", "T"));

            var names = new Dictionary<string, string> { { "Src", "{@cb_TargetDbName}" } };
            // Names match whole and ignore case: [src] and Src.. are replaced, keeping their
            // brackets or the lack of them, while [MySrc] and MySrc, which only contain the name,
            // stay as they were.
            Assert.Equal("SELECT * FROM [{@cb_TargetDbName}].dbo.A JOIN {@cb_TargetDbName}..B ON 1 = 1 JOIN [MySrc].dbo.C JOIN MySrc.dbo.D ON 1 = 1",
                DefinitionSubstitute.SubstituteDatabaseNames("SELECT * FROM [src].dbo.A JOIN Src..B ON 1 = 1 JOIN [MySrc].dbo.C JOIN MySrc.dbo.D ON 1 = 1", names));
        }

        [Fact]
        public void RecordsAreGroupedByTheirSplitValue()
        {
            var holder = new TableDataHolder();
            // A new holder returns an empty default set.
            Assert.Empty(holder.GetDefaultRecordSet());
            holder.AddRecord(new Record { Values = { "[A]=1" } });
            holder.AddRecord(new Record { Values = { "[A]=2" }, SplittingGroupValue = "x" });
            holder.AddRecord(new Record { Values = { "[A]=3" }, SplittingGroupValue = "x" });

            // RecordCount totals every group: one default record plus two in group x gives 3.
            Assert.Equal(3, holder.RecordCount());
            Assert.Single(holder.GetDefaultRecordSet());
            Assert.Equal(2, holder.Records["x"].Count);

            var splitOnly = new TableDataHolder();
            splitOnly.AddRecord(new Record { SplittingGroupValue = "y" });
            // If only split records were added, the default group key is absent and
            // GetDefaultRecordSet throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => splitOnly.GetDefaultRecordSet());
        }
    }
}
