/*
 * Exercises the Update operation, which runs delta scripts from the component's Deltas folder in
 * version order and records each one in DatabaseVersionLog. It also covers the version type and
 * the file-name parsing this relies on. Each workspace test imports the sample database first. It
 * then checks the log rows, the schema changes and the tracer lines for a rerun, new deltas, a
 * failing delta, bad file names and an index that cannot be enabled.
 */
using System;
using System.IO;
using System.Linq;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Import;
using Xunit;

namespace BrareRio.DatabaseVersioning.Library.Tests
{
    public class UpdateTests
    {
        private static string Deltas(Workspace workspace) => Path.Combine(workspace.ComponentPath, "Deltas");

        [Fact]
        public void UpdateRunsEachDeltaOnceInVersionOrderAndEnablesWhatIsDisabled()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                // Dropping the view shows that Update also rebuilds objects: it is back after the
                // run.
                workspace.Query("DROP VIEW [vActiveProduct]");

                workspace.Run(ProjectOperation.Update);

                // The log keeps the version parts as zero-padded text next to the script file
                // name, one row per delta, in the order they ran.
                Assert.Equal(new[] { "01|00|0001|01.00.0001.AddCategorySortOrder.sql", "01|00|0002|01.00.0002.AddProductStock.sql", "01|01|0001|01.01.0001.IndexCategoryName.sql" },
                    workspace.Rows("SELECT [MajorReleaseNumber], [MinorReleaseNumber], [PointReleaseNumber], [InstallScript] FROM [DatabaseVersionLog] ORDER BY [DatabaseVersionLogID]"));
                // The stored description for 01.00.0001 is two lines, each ending in a newline.
                Assert.Equal("- Adds a sort order to categories," + Environment.NewLine + "- ten apart so that new ones fit between." + Environment.NewLine,
                    workspace.Rows("SELECT [Description] FROM [DatabaseVersionLog] WHERE [PointReleaseNumber] = '0001' AND [MinorReleaseNumber] = '00'").Single());
                Assert.Equal(new[] { "1|10", "2|20" }, workspace.Rows("SELECT [CategoryID], [SortOrder] FROM [Category] ORDER BY [CategoryID]"));
                Assert.Equal(new[] { "0" }, workspace.Rows("SELECT DISTINCT [Stock] FROM [Product]").Distinct());
                // Update reports the disabled trigger as a warning and enables it, as the schema
                // check below confirms.
                Assert.Contains("WARNING: Encountered disabled trigger 'trProduct_Audit' on table 'Product'.", workspace.Tracer.Lines);
                Assert.Equal(new[] { "10", "11" }, workspace.Rows("SELECT [ProductID] FROM [vActiveProduct]"));
                using (var context = workspace.Context())
                {
                    Assert.True(context.TransactionSchema.FindTriggers().Single().Enabled);
                    Assert.Contains("IX_Category_Name", context.TransactionSchema.GetIndexesByTableName("Category").Select(i => i.Name));
                }

                workspace.Tracer.Lines.Clear();
                workspace.Run(ProjectOperation.Update);
                // A second run finds every delta logged, so nothing runs and the log still holds 3
                // rows.
                Assert.Contains("No delta scripts available for installation.", workspace.Tracer.Lines);
                Assert.Equal(new[] { "3" }, workspace.Rows("SELECT COUNT(*) FROM [DatabaseVersionLog]"));
            }
        }

        [Fact]
        public void TheHighestRecordedVersionIsCurrentAndPendingDeltasRunInVersionOrder()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                workspace.Run(ProjectOperation.Update);
                // Replaces the 01.00.0001 log row with one under a different script name; the
                // highest recorded version, 01.01.0001, is unchanged.
                workspace.Query("DELETE FROM [DatabaseVersionLog] WHERE [MinorReleaseNumber] = '00' AND [PointReleaseNumber] = '0001'");
                workspace.Query("INSERT INTO [DatabaseVersionLog] ([MajorReleaseNumber], [MinorReleaseNumber], [PointReleaseNumber], [InstallScript]) VALUES ('01', '00', '0001', '01.00.0001.sql')");
                // Sequence numbers are not zero-padded here; 9 must still run before 10, so
                // versions compare as numbers, not text.
                File.WriteAllText(Path.Combine(Deltas(workspace), "01.02.9.AddColour.sql"), "ALTER TABLE [Product] ADD [Colour] [nvarchar](20) NULL\nGO\n");
                File.WriteAllText(Path.Combine(Deltas(workspace), "01.02.10.PaintRed.sql"), "UPDATE [Product] SET [Colour] = 'red'\nGO\n");

                workspace.Tracer.Lines.Clear();
                workspace.Run(ProjectOperation.Update);

                Assert.Contains(workspace.Tracer.Lines, line => line.Contains("01.00.0001 - 01.00.0001 on "));
                Assert.Equal(new[] { "01.02.9.AddColour.sql", "01.02.10.PaintRed.sql" },
                    workspace.Rows("SELECT [InstallScript] FROM [DatabaseVersionLog] WHERE [MinorReleaseNumber] = '02' ORDER BY [DatabaseVersionLogID]"));
                Assert.Equal(new[] { "red" }, workspace.Rows("SELECT DISTINCT [Colour] FROM [Product]").Distinct());
            }
        }

        [Fact]
        public void AFailingDeltaStopsTheRunAndIsNotRecorded()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                workspace.Run(ProjectOperation.Update);
                File.WriteAllText(Path.Combine(Deltas(workspace), "01.02.0001.AddColour.sql"), "ALTER TABLE [Product] ADD [Colour] [nvarchar](20) NULL\nGO\n");
                // The middle delta fails, the one after it must not run, and the one before it
                // must not stay applied.
                File.WriteAllText(Path.Combine(Deltas(workspace), "01.02.0002.Broken.sql"), "-- Broken\nUPDATE [Missing] SET [A] = 1\nGO\n");
                File.WriteAllText(Path.Combine(Deltas(workspace), "01.02.0003.Later.sql"), "-- Later\nALTER TABLE [Product] ADD [Later] [int] NULL\nGO\n");

                var failure = Assert.Throws<InvalidOperationException>(() => workspace.Run(ProjectOperation.Update));
                // The exception's Data names the failing script file.
                Assert.Equal("01.02.0002.Broken.sql", failure.Data["Script"]);
                Assert.Equal(new[] { "3" }, workspace.Rows("SELECT COUNT(*) FROM [DatabaseVersionLog]"));
                // Colour is absent, so the first new delta was undone together with the failure,
                // and the log still holds 3 rows.
                Assert.Throws<System.Data.SqlClient.SqlException>(() => workspace.Query("SELECT [Colour] FROM [Product]"));
            }
        }

        [Theory]
        [InlineData("1.0.2.SameAsSecond.sql", typeof(InvalidOperationException))]
        [InlineData("01.00.NoSequence.sql", typeof(FormatException))]
        public void DuplicateVersionsOrBadNamesStopTheRunBeforeAnyDelta(string file, Type expected)
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                File.WriteAllText(Path.Combine(Deltas(workspace), file), "SELECT 1\nGO\n");

                // Record here is xUnit's Record.Exception, which returns the thrown exception
                // instead of rethrowing it.
                Assert.IsType(expected, Record.Exception(() => workspace.Run(ProjectOperation.Update)));
                // Both errors come before any delta runs: the log table is never created and
                // SortOrder, added by the first delta, is absent.
                Assert.Empty(workspace.Rows("SELECT [name] FROM [sys].[tables] WHERE [name] = 'DatabaseVersionLog'"));
                Assert.Throws<System.Data.SqlClient.SqlException>(() => workspace.Query("SELECT [SortOrder] FROM [Category]"));
            }
        }

        [Fact]
        public void UpdateStopsBeforeAnyChangeWhenAnIndexCannotBeEnabled()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run(ProjectOperation.Import);
                workspace.Query("ALTER INDEX [IX_Product_Code] ON [Product] DISABLE");
                // The copied code BK-001 breaks the unique index while it is disabled, so enabling
                // it must fail.
                workspace.Query("INSERT INTO [Product] ([ProductID], [CategoryID], [Code], [Name], [Price]) VALUES (12, 1, 'BK-001', 'Copy', 1)");

                // Index enabling happens before any delta: the run throws, logs an error line and
                // leaves no log table.
                Assert.Throws<DatabaseStateException>(() => workspace.Run(ProjectOperation.Update));
                Assert.Contains("ERROR: Failed to enable index 'IX_Product_Code' on table 'Product'.", workspace.Tracer.Lines.Select(l => l.Trim()));
                Assert.Empty(workspace.Rows("SELECT [name] FROM [sys].[tables] WHERE [name] = 'DatabaseVersionLog'"));
            }
        }

        [Fact]
        public void VersionsCompareByMajorMinorThenSequenceAndNullIsSmallest()
        {
            var version = new DeltaScriptVersion(1, 2, 3);
            Assert.True(version > new DeltaScriptVersion(1, 1, 99));
            // Minor 2 against 10 compares numerically, so 1.2.3 is smaller.
            Assert.True(version < new DeltaScriptVersion(1, 10, 0));
            Assert.True(version >= new DeltaScriptVersion(1, 2, 3));
            Assert.True(version == new DeltaScriptVersion(1, 2, 3));
            // A version compares greater than null, and both operators treat null as the smallest
            // value.
            Assert.Equal(1, version.CompareTo(null));
            Assert.False(version > null);
            Assert.False(null <= version);
            // ToString pads major and minor to two digits and the sequence to four.
            Assert.Equal("01.02.0003", version.ToString());
        }

        [Fact]
        public void VersionIsTakenFromTheFirstThreePartsOfAFivePartName()
        {
            Assert.Equal(new DeltaScriptVersion(1, 2, 3), DeltaScripts.GetVersionFromFileName("01.02.0003.AddTable.sql"));
            // Only a five-part name is accepted, so a dot inside the description part fails, as
            // does a non-numeric version part.
            Assert.Throws<FormatException>(() => DeltaScripts.GetVersionFromFileName("01.02.0003.Add.Table.sql"));
            Assert.Throws<FormatException>(() => DeltaScripts.GetVersionFromFileName("01.xx.0003.AddTable.sql"));
        }
    }
}
