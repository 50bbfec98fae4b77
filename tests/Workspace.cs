/*
 * Builds a throwaway test copy of the repository's example/sample tree under the temp folder, with
 * its own empty server folder, and rewrites the Shop connector so its server path points there.
 * Configure joins the connector-based locator, a component XML and a named instance into a
 * ProjectConfiguration, which Run and ExportSplit hand to DatabaseImporterExporter. Context, Query
 * and Rows read that server's databases directly so tests can check results. Retarget edits the
 * connector between runs, and Dispose deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BrareRio.DataAccess;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.DatabaseVersioning.Library;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.Utilities.Diagnostics.Tracing;

namespace BrareRio.DatabaseVersioning.Library.Tests
{
    /// <summary>A copy of the example's sample in a folder of its own, with its own database server folder.</summary>
    internal sealed class Workspace : IDisposable
    {
        public Workspace(bool deleteIfExists = false)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each workspace gets its own
            // folder and tests running side by side share no files.
            Root = Path.Combine(Path.GetTempPath(), "dbv-tests", Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(RepositoryRoot(), "example", "sample"), Root);
            // Files copied from the sample's server folder are deleted and its subfolders kept, so
            // every workspace starts with no database files.
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "server"), "*", SearchOption.AllDirectories)) File.Delete(file);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "repository", "Shop", "Components", "Legacy", "Data"), "*.json")) File.Delete(file);
            string connector = Path.Combine(Root, "connectors", "Shop.xml");
            // The connector must contain the literal relative server path; otherwise the text is
            // written back unchanged.
            string text = File.ReadAllText(connector).Replace("example/sample/server", Server);
            // Only this exact attribute text is switched; differently spelled XML leaves the flag
            // as it was.
            if (deleteIfExists) text = text.Replace("<TargetConnection DeleteIfExists=\"false\">", "<TargetConnection DeleteIfExists=\"true\">");
            File.WriteAllText(connector, text);
        }

        public string Root { get; }

        public string Server => Path.Combine(Root, "server");

        public string ComponentPath => Path.Combine(Root, "repository", "Shop", "Components", "Catalogs", "Retail");

        public RecordingTracer Tracer { get; } = new RecordingTracer();

        public ResourceLocator Locator()
        {
            // Handing over the workspace's tracer collects the locator's trace output in
            // Tracer.Lines.
            return new ResourceLocator("Shop", Path.Combine(Root, "connectors"), new List<string> { Path.Combine(Root, "repository") }) { Tracer = Tracer };
        }

        public Component Component(string file = "component.xml")
        {
            // The file name is resolved against Root, not ComponentPath.
            using (FileStream stream = File.OpenRead(Path.Combine(Root, file)))
                return (Component)new XmlSerializer(typeof(Component)).Deserialize(stream);
        }

        public ProjectConfiguration Configure(ProjectOperation operation, string componentFile = "component.xml", string instance = "Retail")
        {
            ResourceLocator locator = Locator();
            Component component = Component(componentFile);
            // SingleOrDefault passes null when no instance has that name and throws when more than
            // one does.
            return new ProjectConfiguration(operation, locator.GetDataSourceDefinition("Shop"), component,
                component.Instances.SingleOrDefault(i => i.Name == instance), locator);
        }

        public void Run(ProjectOperation operation, string componentFile = "component.xml", string instance = "Retail")
        {
            new DatabaseImporterExporter(Configure(operation, componentFile, instance)).ExecuteImportExport();
        }

        /// <summary>Exports with the given tables split into the folder group Categories by CategoryID.</summary>
        public void ExportSplit(params TableIdentifier[] tables)
        {
            ProjectConfiguration configuration = Configure(ProjectOperation.Export);
            // Any export options loaded from the file are replaced, in memory only; the component
            // file on disk is not changed.
            configuration.ComponentDefinition.ExportOptions = new ExportOptions
            {
                FolderGroup = new FolderGroup { Name = "Categories", ColumnName = "CategoryID", TableIdentifiers = tables.ToList() }
            };
            new DatabaseImporterExporter(configuration).ExecuteImportExport();
        }

        /// <summary>Points the connector's target connection at another database of this workspace's server.</summary>
        public void Retarget(string database)
        {
            string connector = Path.Combine(Root, "connectors", "Shop.xml");
            // Replace works only when the file holds this exact text, with a "\n" line break and
            // four spaces of indent and Database="Shop"; after one Retarget a second call finds no
            // match and rewrites the file unchanged.
            File.WriteAllText(connector, File.ReadAllText(connector).Replace("<TargetConnection DeleteIfExists=\"false\">\n    <ConnectionString Server=\"" + Server + "\" Database=\"Shop\"",
                "<TargetConnection DeleteIfExists=\"false\">\n    <ConnectionString Server=\"" + Server + "\" Database=\"" + database + "\""));
        }

        /// <summary>A library context on a database of this workspace's server.</summary>
        public DbContext Context(string database = "Shop")
        {
            // The workspace's server folder path serves as the server name, so every context
            // reaches this workspace's databases.
            return new DbContext(new DbConnectionInfo(DriverType.Microsoft, DatabaseType.SQL_Server, Server, database, "sa", "", null, null, null, null));
        }

        /// <summary>Runs SQL against a database of this workspace's server, as a client would.</summary>
        public DataTable Query(string sql, string database = "Shop")
        {
            using (DbContext context = Context(database))
                return context.DataService.GetDataTable(sql);
        }

        public List<string> Rows(string sql, string database = "Shop")
        {
            // Each row becomes one string of its values joined by "|", with DBNull as "NULL" and
            // invariant formatting, so a row (1, null, 2.5) becomes "1|NULL|2.5" on any machine
            // locale.
            return Query(sql, database).Rows.Cast<DataRow>()
                .Select(r => string.Join("|", r.ItemArray.Select(v => v is DBNull ? "NULL" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))))
                .ToList();
        }

        public void Dispose()
        {
            // Only IOException is swallowed, leaving the folder behind in temp; other exceptions
            // propagate.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static string RepositoryRoot()
        {
            string directory = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "example", "sample"))) directory = Path.GetDirectoryName(directory);
            return directory;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Target paths come from a plain string replacement of the source prefix, so the
            // source path must not recur deeper inside a path.
            foreach (string directory in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(directory.Replace(from, to));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
            // Creating server here lets the constructor list its files even when the sample has
            // none.
            Directory.CreateDirectory(Path.Combine(to, "server"));
        }
    }

    internal sealed class RecordingTracer : Tracer
    {
        public List<string> Lines { get; } = new List<string>();

        protected override void Write(string level, string message)
        {
            // Level and message are joined with no separator.
            Lines.Add(level + message);
        }
    }
}
