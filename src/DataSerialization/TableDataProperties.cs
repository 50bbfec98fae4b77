/*
 * Holds the per-table settings that a TableDataSerializer exposes for serialization: name, where
 * clause, trimming, install-only flag and columns, column defaults, and whether identity insert is
 * needed. It starts either from defaults or from a table's configuration. TableDataDefault is the
 * key and value of one default.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BrareRio.DatabaseVersioning.Library.Configuration;

namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    internal sealed class TableDataProperties
    {
        private List<string> m_InstallOnlyColumns;
        private List<TableDataDefault> m_Defaults;
        internal bool RequiresIdentityInsert;

        internal TableDataProperties()
        {
            WhereClause = string.Empty;
            TableName = string.Empty;
            // Trimming is on by default; the name and where clause start empty rather than null.
            Trim = true;
        }

        /// <summary>
        /// Copies five settings from the configuration; Defaults and RequiresIdentityInsert are
        /// left unset.
        /// </summary>
        internal TableDataProperties(TableConfig tableConfig)
        {
            TableName = tableConfig.TableName;
            WhereClause = tableConfig.WhereClause;
            Trim = tableConfig.Trim;
            InstallOnly = tableConfig.InstallOnly;
            InstallOnlyColumns = tableConfig.InstallOnlyColumns;
        }

        internal List<string> InstallOnlyColumns
        {
            // Created on first read, so readers never get null, even after a null has been
            // assigned.
            get { return m_InstallOnlyColumns ?? (m_InstallOnlyColumns = new List<string>()); }
            set { m_InstallOnlyColumns = value; }
        }

        internal List<TableDataDefault> Defaults
        {
            get { return m_Defaults ?? (m_Defaults = new List<TableDataDefault>()); }
            set { m_Defaults = value; }
        }

        internal bool Trim { get; set; }

        internal bool InstallOnly { get; set; }

        internal string TableName { get; set; }

        internal string WhereClause { get; set; }
    }

    public sealed class TableDataDefault
    {
        public TableDataDefault()
        {
            Value = string.Empty;
            Key = string.Empty;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
