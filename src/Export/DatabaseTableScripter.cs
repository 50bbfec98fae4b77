/*
 * Scripts table schemas through SQL Server Management Objects, one file per table. Script returns
 * early when the settings exclude table schema. Otherwise it clears the output path and connects
 * with SQL Server authentication using the configured connection. Tables that have configuration,
 * whose pattern includes them and that are not system objects are then scripted with constraints,
 * indexes and triggers for the server's major version. Each statement is written followed by GO,
 * with doubled parentheses around simple defaults reduced to single ones.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Text.DynamicSubstitution;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Database = Microsoft.SqlServer.Management.Smo.Database;
using ScriptingOptions = Microsoft.SqlServer.Management.Smo.ScriptingOptions;
using Table = Microsoft.SqlServer.Management.Smo.Table;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class DatabaseTableScripter : DatabaseObjectScripter
    {
        private const string TablesDirectoryName = "Tables";

        public DatabaseTableScripter(ProjectConfiguration configuration)
            : base(configuration, TablesDirectoryName)
        {
        }

        #region Overrides of DatabaseObjectScripter

        public override void Script()
        {
            // Returning before ClearPath leaves any existing table files untouched.
            if (Configuration.ComponentDefinition.Settings.ExcludeTableSchema)
            {
                return;
            }

            ClearPath();
            Database database = GetSourceDatabase();
            Script(database);
        }

        #endregion

        private void Script(Database database)
        {
            TraceScriptingSchemaMessage();
            using (new TraceContext(Configuration.Tracer))
            {
                foreach (Table table in database.Tables)
                {
                    if (IncludeTable(table))
                    {
                        ScriptTable(database, table);
                    }
                }
            }
        }

        private void ScriptTable(Database database, Table table)
        {
            TraceTableNameDebug(table.Name);

            ScriptingOptions scriptingOptions = GetScriptingOptions();
            // The target version is the source server's major version, so scripts match that
            // server.
            var serverVersion = new ServerVersion(database.Parent.Version.Major, 0);
            scriptingOptions.SetTargetServerVersion(serverVersion);

            // The collection holds one string per statement, such as CREATE TABLE and each index
            // or trigger.
            StringCollection scripts = table.Script(scriptingOptions);
            string path = GetFilePath(table.Name);
            WriteScript(path, scripts);
        }

        private string GetFilePath(string tableName)
        {
            bool changed = false;
            // GetValidFilePath reports through changed when the file name differs from the table
            // name, and only then is the actual file name traced.
            string path = FileHelpers.GetValidFilePath(tableName, DirectoryPath, Extension, out changed);
            if (changed)
            {
                string message = tableName + " saved as " + Path.GetFileName(path);
                Configuration.Tracer.Message(message);
            }

            return path;
        }

        private static ScriptingOptions GetScriptingOptions()
        {
            // If you change this default behavior, you may also have to add changes into the FormatDefaults method.
            return new ScriptingOptions
            {
                DriAll = true,
                ClusteredIndexes = true,
                Indexes = true,
                NonClusteredIndexes = true,
                Triggers = true
            };
        }

        private bool IncludeTable(Table table)
        {
            // Tables with no configuration are left out; system tables are left out even when the
            // pattern includes them.
            var tableConfig = Configuration.GetTableConfig(table.Name, false);
            if (tableConfig == null) return false;

            var pattern = tableConfig.EffectivePattern;
            return pattern.Include && !table.IsSystemObject;
        }

        private static void WriteScript(string path, StringCollection scripts)
        {
            using (var writer = new StreamWriter(path))
            {
                foreach (string script in scripts)
                {
                    writer.WriteLine(FormatDefaults(script));
                    // GO ends each statement's batch, which SQL Server tools need between CREATE
                    // TABLE and CREATE TRIGGER.
                    writer.WriteLine("GO");
                }
            }
        }

        /// <summary>
        /// "DEFAULT ((0))" becomes "DEFAULT (0)" and "DEFAULT ((-1))" becomes "DEFAULT (-1)", but
        /// "DEFAULT (('abc'))" and "DEFAULT ((getdate()))" are left alone because quotes and
        /// parentheses fall outside the allowed letters, digits, dots and hyphens.
        /// </summary>
        private static string FormatDefaults(string script)
        {
            // Smo wraps simple DEFAULT values in double parentheses when generating scripts;
            // the following reduces them to single parentheses.
            string strRegex = @"DEFAULT\s*\(\((?<string>[A-Za-z\.0-9\-]+)\)\)";
            string replacement = @"DEFAULT (${string})";

            Regex regEx = new Regex(strRegex);
            script = regEx.Replace(script, replacement);

            return script;
        }

        private Database GetSourceDatabase()
        {
            ConnectionString connectionString = Configuration.ConnectionToUse;

            var server = new Server(connectionString.Server);
            // LoginSecure false makes the connection use the connection string's user ID and
            // password instead of Windows authentication.
            server.ConnectionContext.LoginSecure = false;
            server.ConnectionContext.Login = connectionString.UserID;
            server.ConnectionContext.Password = connectionString.Password;

            return server.Databases[connectionString.Database];
        }

        private void TraceScriptingSchemaMessage()
        {
            Configuration.Tracer.Message(@"Scripting schema.");
        }

        private void TraceTableNameDebug(string table)
        {
            Embed.Into("#TableName#")
                .Value("TableName", table)
                .Emit(Configuration.Tracer.Debug);
        }
    }
}
