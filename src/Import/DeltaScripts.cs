/*
 * Installs the numbered delta scripts in the component's Deltas folder that the version history
 * says are still pending, and records each one after it runs. The base engine's Build checks that
 * the folder exists and then calls the ExecuteScripts override. That override has the history
 * manager examine the database, then builds the install list. Every .sql file name becomes a
 * version and a description, the items are sorted by version, duplicate versions are rejected, and
 * only the deltas the history manager accepts are kept. Each listed delta runs through the base
 * class's GO-batch execution and is then inserted into the history.
 */
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    internal sealed class DeltaScripts : ScriptPathExecutionEngine
    {
        private const string DirectoryName = "Deltas";

        public DeltaScripts(ProjectConfiguration configuration)
            : base(configuration, DirectoryName)
        {
            // The same manager decides which deltas are pending and records each delta once its
            // script has succeeded.
            VersionManager = new DatabaseVersionHistoryManager(configuration);
            // Filled by GenerateFileInstallationList, then read by PrintFileToInstallList and by
            // the execution loop in ExecuteScripts.
            DeltasToInstall = new List<DatabaseVersionLogItem>();
        }

        private DatabaseVersionHistoryManager VersionManager { get; set; }

        private List<DatabaseVersionLogItem> DeltasToInstall { get; set; }

        protected override void ExecuteScripts(DbContext context)
        {
            // Create DatabaseVersionHistory records outside a 
            // transaction because it is possible that creating the table might fail due to
            // a delta that is already executed but is not in the database version history table.
            VersionManager.Examine(context);

            // Building the list reads files and queries VersionManager but executes nothing, so a
            // badly named file or a duplicate version aborts the build before any delta runs.
            GenerateFileInstallationList();

            TraceExecutingDeltaScriptsMessage();
            using (new TraceContext(Configuration.Tracer))
                foreach (var delta in DeltasToInstall)
                {
                    // Deltas run in version order, whatever order their file names sort in.
                    var filePath = GetFilePath(delta.InstallScript);
                    TraceScriptNameMessage(delta);

                    try
                    {
                        // The history row is inserted only after every batch of the script has
                        // succeeded, so a failing delta stays unrecorded while the deltas before
                        // it have already been inserted.
                        ExecuteScript(context, filePath);
                        VersionManager.Insert(context, delta);
                    }
                    catch (Exception ex)
                    {
                        // Wrapping keeps the original as the inner exception, adds the delta's
                        // file name under "Script" and leaves the loop, so no later delta is
                        // attempted.
                        throw NewDeltaScriptFailedException(ex, delta.InstallScript);
                    }
                }
        }

        private void GenerateFileInstallationList()
        {
            var deltas = LoadDeltaScripts();
            // Validation covers every delta file, including ones already installed, so two files
            // sharing a version fail the build even if neither would run.
            Validate(deltas);

            foreach (var delta in deltas)
            {
                // Filtering keeps the sorted order, so DeltasToInstall is already in run order.
                if (DeltaRequiresInstall(delta))
                {
                    DeltasToInstall.Add(delta);
                }
            }

            PrintFileToInstallList();
        }

        private List<DatabaseVersionLogItem> LoadDeltaScripts()
        {
            var deltaLogItems = new List<DatabaseVersionLogItem>();

            // We assume that each file in the deltas directory is a
            // valid delta.

            var files = GetScriptFilePaths();
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                // Only the bare file name is kept in InstallScript; GetFilePath rejoins it to
                // ScriptDirectory whenever the file is read or executed.
                var deltaLogItem = CreateLogItem(fileName);

                // Add this file to our collection.
                deltaLogItems.Add(deltaLogItem);
            }

            deltaLogItems.Sort((left, right) => left.Version.CompareTo(right.Version));
            return deltaLogItems;
        }

        private void Validate(IEnumerable<DatabaseVersionLogItem> deltas)
        {
            var seenVersionNumbers = new HashSet<DeltaScriptVersion>();
            foreach (var delta in deltas)
            {
                // Detection relies on DeltaScriptVersion's equality; because Convert.ToInt32 drops
                // leading zeros, "01.02.0003.A.sql" and "1.2.3.B.sql" both parse to major 1, minor
                // 2, sequence 3.
                if (seenVersionNumbers.Contains(delta.Version))
                    throw NewDuplicateVersionNumbersException(delta.Version);

                seenVersionNumbers.Add(delta.Version);
            }
        }

        private void PrintFileToInstallList()
        {
            // With nothing pending only this message is traced; ExecuteScripts still traces its
            // own heading and loops over the empty list.
            if (DeltasToInstall.Count == 0)
            {
                TraceNoDeltaScriptsToInstallMessages();
                return;
            }

            TraceInstallingDeltaScriptsMessage();
            using (new TraceContext(Configuration.Tracer))
                foreach (var delta in DeltasToInstall)
                {
                    TraceScriptNameMessage(delta);
                }
        }

        private bool DeltaRequiresInstall(DatabaseVersionLogItem delta)
        {
            return VersionManager.ShouldDeltaBeInstalled(delta);
        }

        private DatabaseVersionLogItem CreateLogItem(string file)
        {
            return new DatabaseVersionLogItem {
                Version = GetVersionFromFileName(file),
                InstallScript = file,
                Description = GetDescription(file)
            };
        }

        /// <summary>
        /// Scans the delta script to determine a version number based on the first
        /// three segments of the file name (separated by period [.] characters).
        /// </summary>
        internal static DeltaScriptVersion GetVersionFromFileName(string fileName)
        {
            // Example: "01.02.0003.AddOrders.sql" splits into five parts and yields major 1, minor
            // 2, sequence 3; "01.02.0003.Add.Orders.sql" gives six parts and "01.02.0003.sql"
            // gives four, so a description may not contain a period and may not be left out.
            var fileNamePieces = fileName.Split('.');

            if (fileNamePieces.Length != 5)
                throw NewInvalidFileNameFormatException(fileName);

            // A non-numeric part such as "v1" makes Convert.ToInt32 throw its own FormatException
            // rather than the one built by NewInvalidFileNameFormatException.
            var major = Convert.ToInt32(fileNamePieces[0]);
            var minor = Convert.ToInt32(fileNamePieces[1]);
            var sequence = Convert.ToInt32(fileNamePieces[2]);

            return new DeltaScriptVersion(major, minor, sequence);
        }

        // Grabs all comments at the top of the script file, including the -- indicators.
        private string GetDescription(string file)
        {
            var description = string.Empty;
            var filePath = GetFilePath(file);

            // The file is opened here only to read its header; ExecuteScript opens it again when
            // the delta runs.
            using (var fileTextReader = new StreamReader(filePath))
            {
                while (fileTextReader.Peek() != -1)
                {
                    var line = fileTextReader.ReadLine();
                    if (LineContainsComment(line))
                    {
                        // Example: "-- Adds the Orders table" is stored as "- Adds the Orders
                        // table" plus a newline; a file that starts with a non-comment line yields
                        // an empty description.
                        description += line.Substring(1); //remove a single '-'.
                        description += Environment.NewLine;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return description;
        }

        // The description ends at the first line that is blank or not a comment,
        // so anything else at the top of a delta is not recorded in the database version log table.
        private static bool LineContainsComment(string line)
        {
            // Trimming makes indented comment lines count and treats whitespace-only lines as
            // blank, and the check needs two dashes, so a line starting with a single '-' ends the
            // description.
            var trimmedLine = line.Trim();
            if (trimmedLine.Length == 0)
                return false;

            if (trimmedLine.StartsWith("--", StringComparison.Ordinal))
                return true;

            return false;
        }

        private string GetFilePath(string fileName)
        {
            return Path.Combine(ScriptDirectory, fileName);
        }

        private void TraceNoDeltaScriptsToInstallMessages()
        {
            Configuration.Tracer.Message("No delta scripts available for installation.");
        }

        private void TraceInstallingDeltaScriptsMessage()
        {
            Configuration.Tracer.Message("Found delta scripts to install.");
        }

        private void TraceExecutingDeltaScriptsMessage()
        {
            Configuration.Tracer.Message("Executing delta scripts.");
        }

        private void TraceScriptNameMessage(DatabaseVersionLogItem item)
        {
            Configuration.Tracer.Message(item.InstallScript);
        }

        private static InvalidOperationException NewDeltaScriptFailedException(Exception original, string script)
        {
            // The script name travels in the exception's added data while the original error stays
            // reachable through Wrap.
            return Throwable.For("Delta script execution failed.")
                .Wrap(original)
                .Add("Script", script)
                .AsInvalidOperationException();
        }

        private static FormatException NewInvalidFileNameFormatException(string file)
        {
            // The expected format shows three numeric parts, a description and the extension,
            // matching the five-part check in GetVersionFromFileName.
            return Throwable.For("File name is improperly formatted.")
                .Add("FileName", file)
                .Add("ExpectedFormat", "xx.yy.zzzz.[description].sql")
                .As<FormatException>();
        }

        private InvalidOperationException NewDuplicateVersionNumbersException(DeltaScriptVersion version)
        {
            // The version's ToString is recorded, so the message names the version but not the two
            // files that share it.
            return Throwable.For("Encountered two deltas with the same version number.")
                .Add("Version", version.ToString())
                .AsInvalidOperationException();
        }
    }
}
