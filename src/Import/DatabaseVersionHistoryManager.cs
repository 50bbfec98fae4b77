using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Text;
using BrareRio.Utilities.Text.DynamicSubstitution;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Encapsulates the management of database version history.
    /// </summary>
    internal sealed class DatabaseVersionHistoryManager
    {
        /// <summary>
        /// Creates a new instance of <see cref="DatabaseVersionHistoryManager"/>.
        /// </summary>
        /// <param name="configuration">Application configuration.</param>
        public DatabaseVersionHistoryManager(ProjectConfiguration configuration)
        {
            Configuration = configuration;
            DatabaseVersionLogs = new List<DatabaseVersionLogItem>();
        }

        /// <summary>
        /// Configuration associated with the manager.
        /// </summary>
        private ProjectConfiguration Configuration
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the collection of database version log items.
        /// </summary>
        private List<DatabaseVersionLogItem> DatabaseVersionLogs
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the version table.
        /// </summary>
        private string TableName
        {
            get { return Configuration.DataSourceDefinition.Settings.DatabaseVersionLogTableName; }
        }

        /// <summary>
        /// Examines the database version history and ensures we are haveing a good conversation.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        public void Examine(DbContext context)
        {
            TraceCheckingVersionHistoryMessage();

            // if the table doesn't exist, then there are no scripts have been run against the database against this project.
            if (!context.TransactionSchema.TableExists(TableName))
            {
                CreateDatabaseVersionLogTable(context);
            }

            // get the contents of the table.
            using (new TraceContext(Configuration.Tracer))
            {
                IEnumerable<DatabaseVersionLogItem> itemsCollection = GetLogItems(context);

                // trace some information so we know what we found.
                foreach (DatabaseVersionLogItem item in itemsCollection)
                {
                    DatabaseVersionLogs.Add(item);
                    TraceVersionLogItemMessage(item);
                }
            }

            // now that we know everything we can find, let's also trace what version the db is.
            DatabaseVersionLogItem currentItem = GetCurrentVersionLogItem();
            TraceCurrentVersionMessage(currentItem.Version);
        }

        /// <summary>
        /// Gets the most critical version log item - the version that will determine if our changes need to be made.
        /// </summary>
        private DatabaseVersionLogItem GetCurrentVersionLogItem()
        {
            // The current version is the highest one recorded, whatever order the server returns
            // the rows in. When the table is empty, a default version is used, which every
            // candidate compares against.
            return DatabaseVersionLogs.Any() ? DatabaseVersionLogs.MaxBy(item => item.Version) : new DatabaseVersionLogItem();
        }

        /// <summary>
        /// Gets the database version log items.
        /// </summary>
        /// <param name="context">Database context that provides the data access to the database.</param>
        private IEnumerable<DatabaseVersionLogItem> GetLogItems(DbContext context)
        {
            string statement = GetSqlStatement();
            var result = context.Query(statement);

            // The version columns are stored as zero-padded varchar, such as "01" or "0003", so
            // they are converted to int. A value that is not numeric throws here.
            return from row in result.AsEnumerable()
                   let major = Convert.ToInt32(row["MajorReleaseNumber"])
                   let minor = Convert.ToInt32(row["MinorReleaseNumber"])
                   let sequence = Convert.ToInt32(row["PointReleaseNumber"])
                   select new DatabaseVersionLogItem
                   {
                       DatabaseVersionLogID = row.Field<int>("DatabaseVersionLogID"),
                       Version = new DeltaScriptVersion(major, minor, sequence),
                       InstallScript = row.Field<string>("InstallScript"),
                       InstallDate = row.Field<DateTime>("InstallDate")
                   };
        }

        /// <summary>
        /// Gets a sql statement with which one can select database version log records.
        /// </summary>
        private string GetSqlStatement()
        {
            return string.Format(@"
                    SELECT
                        [DatabaseVersionLogID],
                        [MajorReleaseNumber],
                        [MinorReleaseNumber],
                        [PointReleaseNumber],
                        [InstallScript],
                        [InstallDate]
                    FROM [{0}]", EscapeIdentifier(TableName));
        }

        /// <summary>
        /// Creates the database version table.
        /// </summary>
        private void CreateDatabaseVersionLogTable(DbContext context)
        {
            string statement = @"
                CREATE TABLE [{0}]
                (
                    DatabaseVersionLogID int IDENTITY(1,1) NOT NULL,
                    MajorReleaseNumber varchar(2) NOT NULL,
                    MinorReleaseNumber varchar(2) NOT NULL,
                    PointReleaseNumber varchar(4) NOT NULL,
                    InstallScript varchar(100) NOT NULL,
                    InstallDate datetime CONSTRAINT
                    [DF_{0}_InstallDate] DEFAULT GETDATE() NOT NULL,
                    [Description] nvarchar(max) NULL,
                    CONSTRAINT [PK_{0}_DatabaseVersionLogID]
                    PRIMARY KEY CLUSTERED (DatabaseVersionLogID ASC)
                )";
            statement = string.Format(statement, EscapeIdentifier(TableName));
            context.TransactionSchema.NonQueryExec(statement);
        }

        /// <summary>
        /// Escapes a name so it can be placed inside square brackets.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            // A ']' is doubled so the name stays inside the square brackets. For example, "a]b"
            // becomes "a]]b".
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Adds an item to the database version log.
        /// </summary>
        internal void Insert(DbContext context, DatabaseVersionLogItem item)
        {
            // Padding matches the column widths: major and minor use 2 digits and the point number
            // uses 4. So a major of 100 or a sequence of 10000 would not fit the varchar sizes.
            var data = new System.Collections.Specialized.OrderedDictionary() {{
                "MajorReleaseNumber",
                item.Version.Major.ToString("D2")},
                {"MinorReleaseNumber", item.Version.Minor.ToString("D2")},
                {"PointReleaseNumber", item.Version.Sequence.ToString("D4")},
                {"InstallScript", item.InstallScript},
                {"Description", item.Description}
            };
            context.TransactionSchema.Insert(TableName, data);
        }


        /// <summary>
        /// Determins whether a delta should be installed based on the verion of the delta
        /// was compared to the last delta in the version history.
        /// </summary>
        /// <param name="candidate">Candidate delta to compare to version history.</param>
        internal bool ShouldDeltaBeInstalled(DatabaseVersionLogItem candidate)
        {
            DatabaseVersionLogItem current = GetCurrentVersionLogItem();
            // This is strict greater-than, so a delta whose version equals the current one is
            // never reinstalled.
            return candidate.Version > current.Version;
        }

        /// <summary>
        /// Sends a message describing current version examination.
        /// </summary>
        private void TraceCheckingVersionHistoryMessage()
        {
            Configuration.Tracer.Message("Examining database version history.");
        }

        /// <summary>
        /// Sends a message describing current version information.
        /// </summary>
        private void TraceCurrentVersionMessage(DeltaScriptVersion version)
        {
            ("Current Version: #Version#").Embed()
                .Value("Version", version.ToString())
                .Emit(Configuration.Tracer.Message);
        }

        /// <summary>
        /// Sends a message describing a version log item.
        /// </summary>
        /// <param name="item">Version log item to trace.</param>
        private void TraceVersionLogItemMessage(DatabaseVersionLogItem item)
        {
            "#Version# - #SimpleName# on #DateInstalled#".Embed()
                .From(item).Value("Version", item.Version.ToString())
                .Emit(Configuration.Tracer.Message);
        }
    }

    /// <summary>
    /// Describes a database log item.
    /// </summary>
    internal sealed class DatabaseVersionLogItem : IDynamicValueProvider
    {
        private DeltaScriptVersion m_Version;

        /// <summary>
        /// Value of the column: DatabaseVersionLogItemID.
        /// </summary>
        public int DatabaseVersionLogID
        {
            get;
            set;
        }

        /// <summary>
        /// Value of the columnss: MajorReleaseNumber, MinorReleaseNumber, PointReleaseNumber.
        /// </summary>
        public DeltaScriptVersion Version
        {
            // Version is never null here: a default is created the first time it is read.
            get { return m_Version ?? (m_Version = new DeltaScriptVersion()); }
            set { m_Version = value; }
        }

        /// <summary>
        /// Value of the column: InstallScript.
        /// </summary>
        [DynamicValue("ScriptName")]
        public string InstallScript
        {
            get;
            set;
        }

        /// <summary>
        /// Release notes.
        /// </summary>
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Value of the column: InstallDate.
        /// </summary>
        [DynamicValue("DateInstalled")]
        public DateTime InstallDate
        {
            get;
            set;
        }

        [DynamicValue("SimpleName")]
        public string SimpleName
        {
            get
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(InstallScript);

                // A null or empty script name returns as-is, before the prefix check can read
                // InstallScript.
                if (string.IsNullOrEmpty(fileNameWithoutExtension))
                {
                    return fileNameWithoutExtension;
                }

                // The prefix is the version text followed by a dot. When the name without its
                // extension starts with it, ignoring case, that prefix is removed from the shown name.
                string expected = string.Format("{0}.", Version);

                if (fileNameWithoutExtension.StartsWithNoCase(expected))
                {
                    fileNameWithoutExtension = fileNameWithoutExtension.Substring(expected.Length);
                }

                return fileNameWithoutExtension;
            }
        }
    }
}
