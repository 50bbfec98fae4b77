/*
 * Reads and writes table data files under the Data folder of a project's component path, in JSON
 * or XML as chosen at construction. Load treats files directly in the Data folder as holding a
 * table's settings and records. Files in subfolders hold extra records for a table that must
 * already have a root file, and they are merged into that table's serializer. Save writes one file
 * per table, optionally into a nested folder built from two cleaned names, and needs the Data
 * folder to exist. ClearExisting creates the folder if missing, deletes both file types and then
 * calls DeleteFolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;
using BrareRio.DatabaseVersioning.Library.Utilities.Xml;
using BrareRio.Utilities.Contracts;

namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    internal sealed class TableDataPersistor
    {
        private readonly ProjectConfiguration Configuration;
        private readonly string FileExtension;
        private readonly TableDataPersistorFileType FileType;
        private const string XmlExtension = "xml";
        private const string JsonExtension = "json";
        private const string DataDirectoryName = "Data";

        /// <summary>
        /// JSON is the default; any value other than XML gets the json extension and the JSON
        /// helpers.
        /// </summary>
        public TableDataPersistor(ProjectConfiguration configuration, TableDataPersistorFileType fileType = TableDataPersistorFileType.JSON)
        {
            this.Configuration = configuration;
            this.FileType = fileType;
            if (this.FileType == TableDataPersistorFileType.XML)
            {
                FileExtension = XmlExtension;
            }
            else
            {
                FileExtension = JsonExtension;
            }
        }

        private string DataDirectory
        {
            get
            {
                return GetDataDirectory(this.Configuration);
            }
        }

        #region load

        /// <exception cref="InvalidDataException">There is missing data.</exception>
        public IEnumerable<TableDataSerializer> Load(LoadOptions options)
        {
            var combined = new Dictionary<string, TableDataSerializer>();
            var leftOut = new HashSet<string>();

            IEnumerable<string> files = GetFiles();
            // Listed into a List before Except, so root files are removed from the recursive
            // listing and only nested files remain.
            IEnumerable<string> dataInRoot = GetFiles(false).ToList();
            IEnumerable<string> dataInNested = files.Except(dataInRoot);

            // Root files are read first, so each nested file can be checked against the tables
            // they define.
            foreach (string file in dataInRoot)
            {
                TableDataSerializer serializer;
                if (!TryLoad(file, options, out serializer))
                {
                    // TryLoad still returns the deserialized file when it refuses it, so the table
                    // name is known; this covers both install-only and unconfigured tables.
                    leftOut.Add(serializer.TableName);
                    continue;
                }

                if (combined.ContainsKey(serializer.TableName))
                    throw new InvalidDataException("Multiple files containing the metadata were found for " + serializer.TableName);

                combined.Add(serializer.TableName, serializer);
            }

            foreach (string file in dataInNested)
            {
                TableDataSerializer serializer;
                // The records-only files of a table whose root file was left out are left out too.
                if (!TryLoad(file, options, out serializer) || leftOut.Contains(serializer.TableName)) continue;

                // A nested file whose table has no root file is an error.
                if (!combined.ContainsKey(serializer.TableName))
                    throw new InvalidDataException("The file containing the metadata for the " + serializer.TableName + " is missing");

                // Nested records are appended after the root file's records, in the order the
                // files were listed.
                combined[serializer.TableName].Records.AddRange(serializer.Records);
            }

            // Tables whose root file was left out do not appear; an empty or missing Data folder
            // gives an empty result.
            return combined.Values;
        }

        private bool TryLoad(string file, LoadOptions options, out TableDataSerializer serializer)
        {
            // Errors from reading or parsing the file are not caught here and reach the caller of
            // Load.
            serializer = Deserialize(file);

            // Install-only tables are left out of upgrade-only loads. A file that is left out is
            // still handed back, so that the caller knows its table.
            if (options.HasFlag(LoadOptions.UpgradeOnly) && serializer.InstallOnly)
            {
                return false;
            }

            // Data files of tables that are no longer configured are skipped instead of failing.
            TableConfig tableConfig = Configuration.GetTableConfig(serializer.TableName);
            if (tableConfig == null)
            {
                return false;
            }

            return true;
        }

        private TableDataSerializer Deserialize(string file)
        {
            if (this.FileType == TableDataPersistorFileType.JSON)
            {
                return JsonHelpers.Deserialize<TableDataSerializer>(file);
            }

            return XmlHelpers.Deserialize<TableDataSerializer>(file);
        }

        private void Serialize(TableDataSerializer serializer, string file)
        {
            if (this.FileType == TableDataPersistorFileType.JSON)
            {
                JsonHelpers.Serialize(serializer, file);
            }
            else
            {
                XmlHelpers.Serialize(serializer, file);
            }
        }

        #endregion

        public void Save(TableDataSerializer table)
        {
            this.Save(table, "", "");
        }

        /// <summary>
        /// A subfolder is used only when both names are non-empty. For example, "Region" and "East"
        /// put the table file in Data/Region/East, while an empty name puts it directly in Data.
        /// </summary>
        public void Save(TableDataSerializer table, string baseDirectory, string subdirectory)
        {
            // Throws DirectoryNotFoundException, with the path in Data, before any folder or file
            // is created.
            AssertDataDirectoryExists();
            if (!string.IsNullOrEmpty(baseDirectory) && !string.IsNullOrEmpty(subdirectory))
            {
                // The 'subdirectory' and 'baseDirectory' can contain characters that are not valid in directory names.
                baseDirectory = DirectoryHelpers.CleanForDirectoryName(baseDirectory);
                subdirectory = DirectoryHelpers.CleanForDirectoryName(subdirectory);

                // The combined path is relative to the Data folder; CreateSubdirectory and
                // GetFilePath each join it to that folder.
                subdirectory = Path.Combine(baseDirectory, subdirectory);
                CreateSubdirectory(subdirectory);
            }
            else
            {
                subdirectory = "";
            }

            var file = GetFilePath(table.TableName, subdirectory);
            Serialize(table, file);
        }

        private void CreateSubdirectory(string subdirectory)
        {
            if (String.IsNullOrEmpty(subdirectory)) return;

            var rootDirectory = GetDataDirectory(this.Configuration);
            var proposedSubdirectory = Path.Combine(rootDirectory, subdirectory);

            DirectoryHelpers.CreateIfNotExists(proposedSubdirectory);
        }

        private string GetFilePath(string table, string subdirectory = "")
        {
            bool requiresRename;
            string directory = DataDirectory;
            if (!string.IsNullOrWhiteSpace(subdirectory))
            {
                directory = Path.Combine(DataDirectory, subdirectory);
            }
            // GetValidFilePath may change the table name to get a usable file name. When it does,
            // the chosen file name is reported through the configuration's tracer.
            string file = FileHelpers.GetValidFilePath(table, directory, this.FileExtension, out requiresRename);

            if (requiresRename)
            {
                string message = table + " saved as " + Path.GetFileName(file);
                Configuration.Tracer.Message(message);
            }

            return file;
        }

        private IEnumerable<string> GetFiles(bool recursiveSearchFolders = true)
        {
            string pattern = FileHelpers.GetPatternByExtension(this.FileExtension);
            // A missing Data folder yields no files rather than an error.
            if (!Directory.Exists(DataDirectory))
                return new List<string>();

            var options = recursiveSearchFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetFiles(DataDirectory, pattern, options);
        }

        /// <summary>
        /// Static and independent of any instance's file type, so both xml and json files are
        /// deleted.
        /// </summary>
        public static void ClearExisting(ProjectConfiguration configuration)
        {
            string directory = GetDataDirectory(configuration);
            DirectoryHelpers.CreateIfNotExists(directory);

            string pattern = FileHelpers.GetPatternByExtension(XmlExtension);
            DirectoryHelpers.DeleteFiles(directory, pattern);

            pattern = FileHelpers.GetPatternByExtension(JsonExtension);
            DirectoryHelpers.DeleteFiles(directory, pattern);

            DirectoryHelpers.DeleteFolders(directory);
        }

        public static string GetDataDirectory(ProjectConfiguration configuration)
        {
            // Every read, write and clear uses this folder under the component path.
            return Path.Combine(configuration.ComponentPath, DataDirectoryName);
        }

        private void AssertDataDirectoryExists()
        {
            if (Directory.Exists(DataDirectory)) return;

            throw NewDataDirectoryNotFoundException(DataDirectory);
        }

        private static DirectoryNotFoundException NewDataDirectoryNotFoundException(string directory)
        {
            var exception = new DirectoryNotFoundException("Data directory not found.");

            exception.Data["Directory"] = directory;

            return exception;
        }
    }
}
