/*
 * Serializable form of one table's data file. It holds a list of records plus table settings,
 * which are stored in a TableDataProperties object and exposed as properties. Serializers that
 * honor the ShouldSerialize convention, as XmlSerializer does, write only the table name and
 * records when the records-only flag is set. The Order values fix the XML element order: records,
 * install-only columns, defaults, then where clause.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    [Serializable]
    public sealed class TableDataSerializer
    {
        /// <summary>
        /// Set only by the internal constructor. The public parameterless constructor, which
        /// deserialization uses, leaves it false, so every setting is written.
        /// </summary>
        private readonly bool m_SerializeRecordsOnly;
        private readonly TableDataProperties m_TableData;

        public TableDataSerializer()
        {
            m_TableData = new TableDataProperties();
            WhereClause = string.Empty;
            TableName = string.Empty;
            Trim = true;
            Records = new List<Record>();
        }

        /// <summary>
        /// The properties object is kept as given, so changes made through this serializer also
        /// appear in the caller's object. The records are added to a new list, and a null sequence
        /// throws in AddRange.
        /// </summary>
        internal TableDataSerializer(
            TableDataProperties properties,
            IEnumerable<Record> records,
            bool serializeRecordsOnly = false)
        {
            m_TableData = properties;
            Records = new List<Record>();
            Records.AddRange(records);
            m_SerializeRecordsOnly = serializeRecordsOnly;
        }

        /// <summary>Gets or sets the records.</summary>
        /// <value>The records.</value>
        [XmlElement(Order = 10)]
        public List<Record> Records { get; set; }

        [XmlArray("installOnlyColumns", Order = 20)]
        [XmlArrayItem("column")]
        public List<string> InstallOnlyColumns
        {
            get { return m_TableData.InstallOnlyColumns; }
            set { m_TableData.InstallOnlyColumns = value; }
        }

        /// <summary>
        /// Records-only serializers omit the install-only columns; the other ShouldSerialize
        /// methods below apply the same rule to their own properties.
        /// </summary>
        public bool ShouldSerializeInstallOnlyColumns()
        {
            return !m_SerializeRecordsOnly;
        }

        [XmlArray(Order = 30)]
        [XmlArrayItem("default")]
        public List<TableDataDefault> Defaults
        {
            get { return m_TableData.Defaults; }
            set { m_TableData.Defaults = value; }
        }

        public bool ShouldSerializeDefaults()
        {
            return !m_SerializeRecordsOnly;
        }

        [XmlElement(Order = 40)]
        public string WhereClause
        {
            get { return m_TableData.WhereClause; }
            set { m_TableData.WhereClause = value; }
        }

        public bool ShouldSerializeWhereClause()
        {
            return !m_SerializeRecordsOnly;
        }

        [XmlAttribute]
        public bool InstallOnly
        {
            // Load checks this flag and leaves the table out of upgrade-only loads.
            get { return m_TableData.InstallOnly; }
            set { m_TableData.InstallOnly = value; }
        }

        public bool ShouldSerializeInstallOnly()
        {
            return !m_SerializeRecordsOnly;
        }

        /// <summary>Gets or sets the name of the table.</summary>
        /// <value>The name of the table.</value>
        [XmlAttribute]
        public string TableName
        {
            // TableName has no ShouldSerialize method, so it is written even in records-only
            // files, and Load uses it to match those files to their table.
            get { return m_TableData.TableName; }
            set { m_TableData.TableName = value; }
        }

        [XmlAttribute]
        public bool RequiresIdentityInsert
        {
            get { return m_TableData.RequiresIdentityInsert; }
            set { m_TableData.RequiresIdentityInsert = value; }
        }

        public bool ShouldSerializeRequiresIdentityInsert()
        {
            return !m_SerializeRecordsOnly;
        }

        /// <summary>Gets or sets a value indicating whether to trim the fields.</summary>
        /// <value><c>true</c> to trim the fields; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool Trim
        {
            get { return m_TableData.Trim; }
            set { m_TableData.Trim = value; }
        }

        public bool ShouldSerializeTrim()
        {
            return !m_SerializeRecordsOnly;
        }
    }
}
