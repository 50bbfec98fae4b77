/*
 * Runs the single operation chosen in a project configuration. ExecuteImportExport first makes
 * sure the component folder exists, then switches on the operation. Export runs a series of
 * scripters. Every other listed operation builds a new DatabaseGenerator from the same
 * configuration and calls one method on it. The configuration is the only shared state, and it is
 * set once at construction.
 */
using System.IO;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Export;
using BrareRio.DatabaseVersioning.Library.Import;
using BrareRio.Utilities.Contracts;

namespace BrareRio.DatabaseVersioning.Library
{
	public sealed class DatabaseImporterExporter
	{
		/// <summary>
		/// A null configuration is rejected here, so every later step can dereference
		/// Configuration.
		/// </summary>
		public DatabaseImporterExporter(ProjectConfiguration configuration)
		{
			Require.Arg("configuration", configuration).NotNull();
			Configuration = configuration;
		}

		private ProjectConfiguration Configuration { get; set; }

		private string RootDirectory
		{
			get { return Configuration.ComponentPath; }
		}

		public void ExecuteImportExport()
		{
			// The folder is created before dispatch, so an operation finds ComponentPath in place
			// whenever a component is configured.
			CreateRootDirectoryIfDoesNotExist();

			PerformImportExport();
		}

		private void PerformImportExport()
		{
			switch (Configuration.Operation)
			{
				case ProjectOperation.Export:
					PerformExport();
					break;
				case ProjectOperation.Import:
					PerformImport();
					break;
				case ProjectOperation.Update:
					PerformUpdate();
					break;
				case ProjectOperation.Install:
					PerformInstall();
					break;
				case ProjectOperation.Upgrade:
					PerformUpgrade();
					break;
				case ProjectOperation.DataDiff:
					PerformInstallDiff();
					break;
				case ProjectOperation.Uninstall:
					PerformUninstall();
					break;
				case ProjectOperation.DropDatabase:
					PerformDropDatabase();
					break;
				case ProjectOperation.Convert:
					PerformDataJSONConversion();
					break;
				// Any other operation value does nothing and raises no error.
				default:
					break;
			}
		}

		private void CreateRootDirectoryIfDoesNotExist()
		{
			// Skipped when no component is set, and ComponentPath is then not touched.
			// Directory.CreateDirectory also creates any missing parent folders.
			if (null != Configuration.Component && !Directory.Exists(RootDirectory))
			{
				Directory.CreateDirectory(RootDirectory);
			}
		}

		private void PerformImport()
		{
			var generator = new DatabaseGenerator(Configuration); 
			generator.GenerateDatabase();
		}

		private void PerformUpdate()
		{
			var generator = new DatabaseGenerator(Configuration);
			generator.UpdateDatabase();
		}

		private void PerformInstall()
		{
			var generator = new DatabaseGenerator(Configuration);
			generator.InstallComponent();
		}

		private void PerformUpgrade()
		{
			var generator = new DatabaseGenerator(Configuration);
			generator.UpgradeComponent();
		}

		private void PerformInstallDiff()
		{
			var generator = new DatabaseGenerator(Configuration);
			generator.GenerateComponentDelta();
		}

		private void PerformUninstall()
		{
			var generator = new DatabaseGenerator(Configuration);
			generator.UninstallComponent();
		}

		private void PerformDropDatabase()
		{
			var generator = new DatabaseGenerator(Configuration);
			generator.DropDatabase();
		}

		private void PerformDataJSONConversion()
		{
			var generator = new DatabaseGenerator(Configuration);
			generator.ConvertXMLToJSON();
		}

		/// <summary>
		/// Scripters run in a fixed order: table definitions, table data, synonyms, views,
		/// procedures, then functions. There is no catch, so an exception from one scripter stops
		/// all those after it.
		/// </summary>
		private void PerformExport()
		{
			var scripter = new DatabaseTableScripter(Configuration);
			scripter.Script();

			var dataScripter = new DatabaseTableDataScripter(Configuration);
			dataScripter.ScriptData();

			var synonymScripter = new DatabaseSynonymScripter(Configuration);
			synonymScripter.Script();

			var viewsScripter = new DatabaseViewsScripter(Configuration);
			viewsScripter.Script();

			var proceduresScripter = new DatabaseProcedureScripter(Configuration);
			proceduresScripter.Script();

			var functionScripter = new DatabaseFunctionScripter(Configuration);
			functionScripter.Script();
		}
	}
}
