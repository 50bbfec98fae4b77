/*
 * Checks how Install, Upgrade and Uninstall bring a component's data back into a database, and
 * tests the statement batching and the record parsing those operations use. The operation tests
 * share one scenario built by ChangedDatabase. The sample database is imported, so the data files
 * hold its original rows, and is then edited both inside and outside the where-clause scope. The
 * test then runs one operation and reads rows back through Workspace.Rows, whose strings join
 * column values with a vertical bar, as the expected values show.
 */
using System;
using System.IO;
using System.Linq;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.DataSerialization;
using BrareRio.DatabaseVersioning.Library.Import;
using Xunit;
using Record = BrareRio.DatabaseVersioning.Library.DataSerialization.Record;

namespace BrareRio.DatabaseVersioning.Library.Tests
{
    public class ComponentDataTests
    {
        /// <summary>
        /// Passed to ExportSplit, so Product rows are grouped by a value the query yields for each
        /// row, with the row's CategoryID filling the placeholder between exclamation marks; the
        /// Setting split in the split test shows the result as one folder per value, such as
        /// Currency.
        /// </summary>
        internal static readonly TableIdentifier ProductsByCategory =
            new TableIdentifier { Name = "Product", SplitValueRetrievalSql = "SELECT [Name] FROM [Category] WHERE [CategoryID] = !CategoryID!" };

        /// <summary>A database made by Import, then changed: a renamed category, a changed and a missing product, extra rows in and out of scope.</summary>
        private static Workspace ChangedDatabase(Action<Workspace> beforeChanges = null)
        {
            var workspace = new Workspace();
            // Import runs first, so the data files hold the untouched rows that the later
            // operations bring back, such as the name Books for category 1.
            workspace.Run(ProjectOperation.Import);
            // Runs between Import and the edits, so whatever it writes, such as a split export,
            // sees the imported rows and not the changed ones.
            beforeChanges?.Invoke(workspace);
            // Category 1 is in scope, since the Category where clause resolves to Region = 'EU';
            // Install and Upgrade rename it back to Books, and Uninstall deletes it.
            workspace.Query("UPDATE [Category] SET [Name] = 'Old Books' WHERE [CategoryID] = 1");
            // A US category outside that where clause; it gets CategoryID 3 and every operation
            // leaves it in place.
            workspace.Query("INSERT INTO [Category] ([Name], [Region]) VALUES ('Maps', 'US')");
            // Both Install and Upgrade restore the price, but only Install brings Notes back to
            // First edition; Upgrade keeps Local note.
            workspace.Query("UPDATE [Product] SET [Price] = 99, [Notes] = 'Local note' WHERE [ProductID] = 10");
            workspace.Query("DELETE FROM [Product] WHERE [ProductID] = 11");
            // Product 30 is in category 1 and so in scope, while product 40 is in the US category;
            // only Upgrade's trim removes 30, and 40 survives even Uninstall.
            workspace.Query("INSERT INTO [Product] ([ProductID], [CategoryID], [Code], [Name]) VALUES (30, 1, 'BK-999', 'Extra'), (40, 3, 'MP-001', 'Atlas')");
            workspace.Query("UPDATE [Setting] SET [Value] = 'USD'");
            // Drops the trace of Import and the edits, so any search of the trace sees only lines
            // from the operation under test.
            workspace.Tracer.Lines.Clear();
            return workspace;
        }

        /// <summary>
        /// Fails if any of the three tables still has a _cs_dbv_state column once the operation has
        /// run.
        /// </summary>
        private static void AssertNoStateColumn(Workspace workspace)
        {
            using (var context = workspace.Context())
                foreach (string table in new[] { "Category", "Product", "Setting" })
                    Assert.Null(context.TransactionSchema.GetTableByName(table).GetColumnByName("_cs_dbv_state"));
        }

        [Fact]
        public void InstallAddsMissingRowsAndUpdatesExistingOnesWithoutDeleting()
        {
            using (Workspace workspace = ChangedDatabase())
            {
                workspace.Run(ProjectOperation.Install);

                Assert.Equal(new[] { "1|Books", "2|Music", "3|Maps" }, workspace.Rows("SELECT [CategoryID], [Name] FROM [Category] ORDER BY [CategoryID]"));
                // Row by row: 10 gets back 12.50 and First edition, 11 is re-inserted, 20 keeps
                // its empty Notes, and the extra rows 30 and 40 stay as inserted, because Install
                // deletes nothing.
                Assert.Equal(new[] { "10|12.50|First edition", "11|30.00|NULL", "20|0.00|", "30|0.00|NULL", "40|0.00|NULL" },
                    workspace.Rows("SELECT [ProductID], [Price], [Notes] FROM [Product] ORDER BY [ProductID]"));
                Assert.Equal(new[] { "Currency|EUR" }, workspace.Rows("SELECT * FROM [Setting]"));
                // The trace must hold, at debug level, the INSERT for product 11 with exactly this
                // column list and these N-prefixed literals.
                Assert.Contains(workspace.Tracer.Lines, line => line.StartsWith("debug: ") && line.Contains("INSERT INTO [Product] ([ProductID], [CategoryID], [Code], [Name], [Price]) VALUES (11, 1, N'BK-002', N'Versioning Databases', 30.00)"));
                AssertNoStateColumn(workspace);
            }
        }

        [Fact]
        public void UpgradeAlsoTrimsRowsInScopeKeepsInstallOnlyColumnsAndSkipsInstallOnlyTables()
        {
            using (Workspace workspace = ChangedDatabase())
            {
                workspace.Run(ProjectOperation.Upgrade);

                Assert.Equal(new[] { "1|Books", "2|Music", "3|Maps" }, workspace.Rows("SELECT [CategoryID], [Name] FROM [Category] ORDER BY [CategoryID]"));
                // Unlike Install, Upgrade deletes 30, an extra row in scope, and keeps 40 from the
                // out-of-scope category; it leaves Local note on 10 because Notes is an
                // install-only column.
                Assert.Equal(new[] { "10|12.50|Local note", "11|30.00|NULL", "20|0.00|", "40|0.00|NULL" },
                    workspace.Rows("SELECT [ProductID], [Price], [Notes] FROM [Product] ORDER BY [ProductID]"));
                // Setting is an install-only table, so the USD written by ChangedDatabase stays.
                Assert.Equal(new[] { "Currency|USD" }, workspace.Rows("SELECT * FROM [Setting]"));
                AssertNoStateColumn(workspace);
            }
        }

        [Fact]
        public void UpgradeReadsEveryGroupFileOfASplitTableAndLeavesOutThoseOfAnInstallOnlyOne()
        {
            // The split query is only the placeholder, so each Setting row forms its own group,
            // named by its SettingName.
            var settingsByName = new TableIdentifier { Name = "Setting", SplitValueRetrievalSql = "SELECT !SettingName!" };
            using (Workspace workspace = ChangedDatabase(w => w.ExportSplit(ProductsByCategory, settingsByName)))
            {
                Assert.True(File.Exists(Path.Combine(workspace.ComponentPath, "Data", "Categories", "Currency", "Setting.json")));

                workspace.Run(ProjectOperation.Upgrade);

                // Reading Product from its category group files gives the same rows as the single
                // file does in the unsplit test.
                Assert.Equal(new[] { "10|12.50|Local note", "11|30.00|NULL", "20|0.00|", "40|0.00|NULL" },
                    workspace.Rows("SELECT [ProductID], [Price], [Notes] FROM [Product] ORDER BY [ProductID]"));
                Assert.Equal(new[] { "Currency|USD" }, workspace.Rows("SELECT * FROM [Setting]"));
            }
        }

        [Fact]
        public void UninstallDeletesTheRowsInScope()
        {
            using (Workspace workspace = ChangedDatabase())
            {
                workspace.Run(ProjectOperation.Uninstall);

                // Both EU categories are deleted, the renamed one included; only the US category
                // Maps is left.
                Assert.Equal(new[] { "3|Maps" }, workspace.Rows("SELECT [CategoryID], [Name] FROM [Category]"));
                // Every product of an in-scope category is deleted, the extra row 30 included; 40
                // belongs to Maps and stays.
                Assert.Equal(new[] { "40" }, workspace.Rows("SELECT [ProductID] FROM [Product]"));
                Assert.Equal(new[] { "Currency|USD" }, workspace.Rows("SELECT * FROM [Setting]"));
                AssertNoStateColumn(workspace);
            }
        }

        [Fact]
        public void WithoutTrimUpgradeKeepsExtraRows()
        {
            using (Workspace workspace = ChangedDatabase())
            {
                string file = Path.Combine(workspace.ComponentPath, "Data", "Product.json");
                // Switches trim off by a plain text replacement, which needs the file to hold
                // "Trim": true with exactly one space; if it does not, the file stays as it was
                // and the assertion below fails.
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"Trim\": true", "\"Trim\": false"));

                workspace.Run(ProjectOperation.Upgrade);

                Assert.Equal(new[] { "10", "11", "20", "30", "40" }, workspace.Rows("SELECT [ProductID] FROM [Product] ORDER BY [ProductID]"));
            }
        }

        [Fact]
        public void ATableWithoutPrimaryKeyIsRefusedExceptByUninstall()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                workspace.Query("CREATE TABLE [Note] ([Text] [nvarchar](50) NOT NULL)");
                workspace.Query("INSERT INTO [Note] ([Text]) VALUES ('a'), ('b')");
                string definition = Path.Combine(workspace.Root, "repository", "Shop", "Definitions", "Catalog.xml");
                // Adds a pattern for Note to the definition; the replacement needs the closing
                // Tables tag indented by exactly two spaces, or nothing is added.
                File.WriteAllText(definition, File.ReadAllText(definition).Replace("  </Tables>",
                    "    <Pattern Expression=\"Note\" Include=\"true\" Trim=\"true\"><WhereClause>1 = 1</WhereClause></Pattern>\n  </Tables>"));
                File.WriteAllText(Path.Combine(workspace.ComponentPath, "Data", "Note.json"),
                    "{ \"Records\": [ { \"ColumnValue\": [ \"[Text]=N'a'\" ] } ], \"TableName\": \"Note\", \"WhereClause\": \"[Text] = 'a'\", \"Trim\": true }");

                // Install refuses the table because it has no primary key, and the exception's
                // Data names it under Table.
                var refused = Assert.Throws<InvalidOperationException>(() => workspace.Run(ProjectOperation.Install));
                Assert.Equal("Note", refused.Data["Table"]);

                // Uninstall does run on it, deleting the row in scope, a, and leaving b.
                workspace.Run(ProjectOperation.Uninstall);
                Assert.Equal(new[] { "b" }, workspace.Rows("SELECT [Text] FROM [Note]"));
            }
        }

        [Fact]
        public void StatementBatchesPutFailedStatementsLastAndMarkOnlyIssuedBatches()
        {
            var statements = new TableDataScriptCollection();
            statements.Add("A");
            statements.Add("B");
            statements.Add("C");

            var first = statements.GetSortedBatch(2, out int firstId);
            // first[0] fails twice and first[1] once, which fixes their order in the next batch;
            // the test never assumes which of A and B was issued first.
            statements.FailStatement(first[0]);
            statements.FailStatement(first[0]);
            statements.FailStatement(first[1]);
            // Statements of a batch not yet marked complete are issued again, ordered by fewest
            // failures: C with none, first[1] with one, first[0] with two.
            var second = statements.GetSortedBatch(3, out int secondId);
            Assert.Equal(new[] { "C", first[1].SqlStatement, first[0].SqlStatement }, second.Select(s => s.SqlStatement));

            // Marking the first batch after the second was issued completes only the first batch's
            // two statements, so C alone is still unexecuted.
            statements.MarkBatchComplete(firstId);
            Assert.Equal(1, statements.UnexecutedCount());
            Assert.Equal("C", statements.GetSortedBatch(5, out _).Single().SqlStatement);
            // An id that no batch ever received throws ArgumentException.
            Assert.Throws<ArgumentException>(() => statements.MarkBatchComplete(secondId + 5));
        }

        [Fact]
        public void ColumnValuesAndRecordsParseAtTheFirstEqualsSign()
        {
            // The text is split at the first equals sign, so the value N'a=b' keeps its own.
            ColumnValue value = ColumnValue.Parse("[Formula]=N'a=b'");
            Assert.Equal("[Formula]", value.Identifier);
            Assert.Equal("Formula", value.Name);
            Assert.Equal("[Formula] = N'a=b'", value.ToSetExpression());
            // The null token gives the literal NULL and the empty-string token gives two quotes;
            // one token is written here in lower case and one in upper case, and both are
            // recognised.
            Assert.Equal("NULL", ColumnValue.Parse("[X]={@cb_null}").LiteralValue);
            Assert.Equal("''", ColumnValue.Parse("[X]={@CB_EMPTYSTRING}").LiteralValue);
            Assert.Throws<ArgumentOutOfRangeException>(() => ColumnValue.Parse("no equals sign"));

            var record = new Record { Values = { " [B]=2 ", "[A]=x=y" } };
            // Cells is keyed by the column name without brackets or spaces and is in name order: B
            // was given first, yet A comes first.
            Assert.Equal(new[] { "A", "B" }, record.Cells.Keys);
            Assert.Equal("x=y", record.GetValueOrDefault("A", null));
            Assert.True(record.Matches(new Record { Values = { "[A]=x=y", "[B]=2" } }));
            // Values are compared with their case, so X=Y does not match x=y, and a record that
            // lacks column B does not match either.
            Assert.False(record.Matches(new Record { Values = { "[A]=X=Y", "[B]=2" } }));
            Assert.False(record.Matches(new Record { Values = { "[A]=x=y" } }));
            // Reading Cells of a record that names column A twice throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new Record { Values = { "[A]=1", "[A]=2" } }.Cells);
        }
    }
}
