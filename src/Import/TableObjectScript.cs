namespace BrareRio.DatabaseVersioning.Library.Import
{
    using Utilities.Data;
    using BrareRio.Utilities.Contracts;
    using BrareRio.Utilities.Diagnostics.Tracing;
    using BrareRio.Utilities.Text.DynamicSubstitution;
    using Utilities.Data.Schema;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using DataAccess.Schema;

    /// <summary>
    /// Splits an exported create-table script into table, primary key, defaults and
    /// constraint/index parts so they can be run in separate stages. The constructor reads the
    /// file, so a missing file throws there.
    /// </summary>
    internal sealed class TableObjectScript
    {
        /// <summary>
        /// Constructs a new instance of <see cref="TableObjectScript"/>
        /// </summary>
        /// <param name="tracer">Tracer to which to trace messages.</param>
        /// <param name="filePath">Full path to exported SQL create table script.</param>
        /// <exception cref="FileNotFoundException">The script <paramref name="filePath"/> was not found.</exception>
        public TableObjectScript(Tracer tracer, string filePath)
        {
            // Validate expected invariants @ runtime
            Require.Arg(nameof(tracer), tracer).NotNull();
            Require.Arg(nameof(filePath), filePath).NotNullOrEmpty();

            // Assign members to initial state
            Tracer = tracer;
            FilePath = filePath;
            ConstraintAndIndexScripts = new List<string>();
            DefaultsScripts = new List<string>();
            
            // Throw exception for invariants validation failure
            AssertFileExists();

            // Initialize with data from script file.
            ParseScript();
        }

        /// <summary>
        /// Gets the logging trace.
        /// </summary>
        private Tracer Tracer { get; set; }

        /// <summary>
        /// Gets the full file path to the exported SQL definition file.
        /// </summary>
        private string FilePath { get; set; }

        /// <summary>
        /// Gets / sets the table definition script.
        /// </summary>
        private string TableScript { get; set; }

        /// <summary>
        /// Gets / sets the non-primary key constraint and index definition scripts.
        /// </summary>
        private List<string> ConstraintAndIndexScripts { get; set; }

        /// <summary>
        /// Gets / sets the default value column constraint scripts.
        /// </summary>
        private List<string> DefaultsScripts { get; set; }
        
        /// <summary>
        /// Gets / sets the primary key constraint definition script.
        /// </summary>
        private string PrimaryKeyScript { get; set; }

        /// <summary>
        /// Gets / sets whether there's a primary key definition in the script.
        /// </summary>
        private bool PrimaryKeyFound { get; set; }

        /// <summary>
        /// Gets / sets the name of the table.
        /// </summary>
        private string TableName { get; set; }

        /// <summary>
        /// Run before the other Create methods, because they act on the table this creates. A
        /// script with no CREATE TABLE line is skipped with a warning.
        /// </summary>
        public void CreateTable(DbContext context)
        {
            // Validate expected invariants @ runtime
            if (string.IsNullOrWhiteSpace(TableScript))
            {
                TraceSkippingTableScriptWarning(FilePath);
                return;
            }

            // Report progress
            TraceTableNameDebug(TableName);

            context.Execute(TableScript);
        }

        public void CreatePrimaryKey(DbContext context)
        {
            if (string.IsNullOrWhiteSpace(PrimaryKeyScript))
            {
                // Primary key is optional
                return;
            }

            // Report progress
            TraceTableNameDebug(TableName);

            // Execute DDL statement on schema
            context.Execute(PrimaryKeyScript);
        }

        /// <summary>
        /// Execute the default value constraints scripts.
        /// </summary>
        public void CreateDefaults(DbContext context)
        {
            // Defaults come from GO-separated blocks after the table that contain " DEFAULT " with
            // surrounding spaces.
            if(DefaultsScripts.Count == 0)
            {
                // No defaults, skip.
                return;
            }

            TraceCreatingDefaultsDebug();

            foreach (var constraint in DefaultsScripts)
            {
                context.Execute(constraint);
            }
        }

        public void CreateConstraintsAndIndexes(DbContext context)
        {
            if(ConstraintAndIndexScripts.Count == 0)
            {
                // Nothing to create.
                return;
            }

            // Report progress
            TraceTableNameDebug(TableName);

            foreach (var script in ConstraintAndIndexScripts)
            {                
                context.Execute(script);
            }
        }

        /// <summary>
        /// Every CREATE TABLE line starts a capture. The capture reads the rest of the file, so
        /// only the first table in the file is taken.
        /// </summary>
        private void ParseScript()
        {
            using (StreamReader reader = new StreamReader(FilePath))
            while (reader.Peek() != -1)
            {
                string line = reader.ReadLine();
                // The match ignores case, but ParseTableName assumes the line begins with "CREATE
                // TABLE ".
                if (line.ToUpper().Contains("CREATE TABLE"))
                {
                    ParseTableName(line);
                    CaptureCreateTableStatement(line, reader);
                    CaptureConstraints(reader);
                }
            }
        }

        /// <summary>
        /// Everything after the table's GO is split on "GO" followed by a newline; a final GO needs
        /// no newline after it. A block is a primary key if it contains "PRIMARY KEY", otherwise a
        /// default if it contains " DEFAULT ", otherwise a constraint or index. These checks are
        /// case-sensitive.
        /// </summary>
        private void CaptureConstraints(StreamReader tableScriptFileReader)
        {
            string constraints = tableScriptFileReader.ReadToEnd().TrimEnd() + Environment.NewLine;

            // Split the scripts by GO statements.
            var splitItems = new [] { "GO" + Environment.NewLine };
            var scripts = constraints.Split(splitItems, StringSplitOptions.RemoveEmptyEntries);            

            foreach (var script in scripts)
            {
                if (script.Contains("PRIMARY KEY"))
                {                    
                    // A second block with a primary key throws rather than replacing the first
                    // one.
                    if (PrimaryKeyFound)
                    {
                        throw NewMultiplePrimaryKeysException(TableName);
                    }
                    PrimaryKeyFound = true;
                    PrimaryKeyScript = script;
                    continue;
                }

                // Check if defaults statement. If so store in its proper container.
                if (script.Contains(" DEFAULT "))
                {
                    DefaultsScripts.Add(script);
                }
                else
                {
                    // Anything else is an index and / or a constraint.
                    ConstraintAndIndexScripts.Add(script);
                }
            }
        }

        /// <summary>
        /// Takes the text after "CREATE TABLE " and drops the last character. For example, "CREATE
        /// TABLE [dbo].[A](" gives "[dbo].[A]".
        /// </summary>
        private void ParseTableName(string line)
        {
            int start = "CREATE TABLE ".Length;
            var lengthTail = line.Length - start - 1;
            string tableName = line.Substring(start, lengthTail);
            TableName = tableName;
        }

        /// <summary>
        /// Lines are joined without separators up to a line that is just "GO" (any case,
        /// surrounding spaces ignored). The reader is left just past that line, ready for
        /// CaptureConstraints.
        /// </summary>
        private void CaptureCreateTableStatement(string line, StreamReader reader)
        {
            // must carry line over from Constraint detector on,
            // because we had to look at it to determine if was a create table or not
            string writeScript = line;
            while (reader.Peek() != -1)
            {
                line = reader.ReadLine();
                if (line.Trim().ToUpper() == "GO")
                {
                    break;
                }
                writeScript = writeScript + line;
            }

            TableScript = writeScript;
        }

        private void TraceSkippingTableScriptWarning(string scriptName)
        {
            "#ScriptName#  (skipped)"
                .Into()

            .Value("ScriptName", scriptName)

            .Emit(Tracer.Warn);
        }

        private void TraceTableNameDebug(string table)
        {
            Tracer.Debug(table);            
        }

        private void TraceCreatingDefaultsDebug()
        {
            Tracer.Debug("Adding defaults.");
        }

        private void AssertFileExists()
        {
            if(File.Exists(FilePath) == false)
            {
                throw NewFileNotFoundException(FilePath);
            }
        }

        private static FileNotFoundException NewFileNotFoundException(string fileName)
        {            
            var exception = new FileNotFoundException("File not found.", fileName);
            exception.Data["FileName"] = fileName;
            return exception;
        }

        private static InvalidOperationException NewMultiplePrimaryKeysException(string table)
        {
            var exception = new InvalidOperationException("Encountered table with multiple primary keys.");
            exception.Data["Table"] = table;
            return exception;
        }
    }
}
