using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;
using BrareRio.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Runs every .sql file in a named folder under the component path, splitting each file into
    /// batches at GO lines.
    /// </summary>
    internal abstract class ScriptPathExecutionEngine
    {
        private const string Extension = "sql";

        protected ScriptPathExecutionEngine(ProjectConfiguration configuration, string directoryName)
        {
            Require.Arg("configuration", configuration).NotNull();
            Require.Arg("directoryName", directoryName).NotNullOrEmpty();

            Configuration = configuration;
            DirectoryName = directoryName;
        }

        protected ProjectConfiguration Configuration { get; private set; }

        private string DirectoryName { get; set; }

        public bool ScriptDirectoryExists
        {
            get { return Directory.Exists(ScriptDirectory); }
        }

        protected string ScriptDirectory
        {
            get { return Path.Combine(Configuration.ComponentPath, DirectoryName); }
        }

        public void Build(DbContext context)
        {
            // A missing folder throws here, whereas object folders in ObjectGenerationManager are
            // simply skipped.
            if (!ScriptDirectoryExists)
            {
                throw NewDatabaseScriptNotFoundException();
            }

            ExecuteScripts(context);
        }

        protected IEnumerable<string> GetScriptFilePaths()
        {
            var pattern = FileHelpers.GetPatternByExtension(Extension);
            var files = Directory.GetFiles(ScriptDirectory, pattern);
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        // Batches are delimited by the GO command. We need to make sure every portion of the file is properly 
        // parsed for executing.
        protected virtual void ExecuteScripts(DbContext context)
        {
            var files = GetScriptFilePaths();
            foreach (var file in files)
            {
                try
                {
                    ExecuteScript(context, file);
                }
                catch (Exception ex)
                {
                    throw NewScriptExecutionException(ex, file);
                }
            }
        }

        public void ExecuteScript(DbContext context, string file)
        {
            var batches = new List<string>();

            using (var fileStream = File.OpenRead(file))
            using(var fileReader = new StreamReader(fileStream))
            {
                var batch = String.Empty;
                for (var line = fileReader.ReadLine(); line != null; line = fileReader.ReadLine())
                {
                    // A separator must be GO alone on its line in any case, so "GO 5" or "GO --
                    // note" stays inside the batch as text.
                    if (line.Trim().ToUpper() != "GO")
                    {
                        batch += line + Environment.NewLine;
                        continue;
                    }

                    // Wipe out any 'empty' batches that were just blank lines
                    // between each GO
                    if (batch.Trim() != "")
                        batches.Add(batch);

                    batch = "";
                }

                // The text after the last GO is kept as a final batch when it contains anything
                // other than whitespace.
                if (batch.Trim() != String.Empty)
                    batches.Add(batch);
            }

            // Process the batches
            foreach (var b in batches)
            {
                // These replacements ensure we can modify where we execute
                // scripts without updating the scripts themselves.
                var batch = SubstituteEnvironmentVariables(b);
                // Each batch runs separately, and a failure leaves the earlier batches of the same
                // file already applied.
                ExecuteBatch(context, batch);
            }
        }

        /// <summary>
        /// Encodes the script and then executes the script.
        /// </summary>
        private static void ExecuteBatch(DbContext context, string batch)
        {
            // We convert all single quotes in the batch to two single 
            // quotes because we are passing these through an NVARCHAR
            // parameter for execution. Single quotes would throw a syntax
            // error unless encoded in this manner.
            batch = SqlHelpers.SqlEncode(batch);

            // We wrap everything in a Unicode reference so we don't have to mind
            // the N's all over our table scripts.
            context.Execute("sp_executesql N' " + batch + " '");
        }

        /// <summary>
        /// Substitutes environment variables into batch script before executing.
        /// </summary>
        private string SubstituteEnvironmentVariables(string batch)
        {
            // Replace configured environment variables with default schema and database names.
            batch = ProjectConfigQueries.SubstituteDatabaseNames(
                        batch,
                        Configuration.ConnectionToUse,
                        Configuration.SystemConnection);

            return batch;
        }

        private static InvalidOperationException NewDatabaseScriptNotFoundException()
        {
            return new InvalidOperationException("Cannot create database. No script found.");
        }

        private static InvalidOperationException NewScriptExecutionException(Exception original, string file)
        {
            var exception = new InvalidOperationException("Error occured executing script.", original);
            exception.Data["File"] = file;
            return exception;
        }
    }
}
