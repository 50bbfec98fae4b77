/*
 * Groups a table's loaded records by their splitting value and keeps the table properties and
 * column defaults beside them. Records without a value go under a fixed key, which
 * GetDefaultRecordSet reads for unsplit exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrareRio.DatabaseVersioning.Library.DataSerialization;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal class TableDataHolder
    {
        #region Constants (1)

        private const string NonSplittingGroupingValueKey = "boaGroupingColumnForNonSplittingExports";

        #endregion

        #region Properties (3)

        public TableDataProperties Properties { get; set; }
        /// <summary>
        /// Keyed by splitting value; the lists keep records in the order they were added.
        /// </summary>
        public Dictionary<string, List<Record>> Records { get; private set; }

        /// <summary>
        /// Reads and writes through to whichever Properties object is current, so replacing
        /// Properties also changes this value.
        /// </summary>
        public bool RequiresIdentityInsert
        {
            get { return Properties.RequiresIdentityInsert; }
            set { Properties.RequiresIdentityInsert = value; }
        }

        #endregion

        public TableDataHolder()
        {
            Properties = new TableDataProperties();
            Records = new Dictionary<string, List<Record>>();
        }

        #region Public Methods (4)

        public int RecordCount()
        {
            // Sums every group: groups of 2 and 3 records give 5.
            return Records.Sum(x => x.Value.Count);
        }

        public void AddDefault(TableDataDefault columnDefault)
        {
            Properties.Defaults.Add(columnDefault);
        }

        public bool AddRecord(Record record)
        {
            // Only null falls back to the fixed key; an empty string is a separate group.
            var key = record.SplittingGroupValue ?? NonSplittingGroupingValueKey;

            if (!Records.ContainsKey(key))
            {
                Records.Add(key, new List<Record>());
            }

            Records[key].Add(record);
            return true;
        }

        public List<Record> GetDefaultRecordSet()
        {
            // With no records an empty list is returned; with records only under group keys the
            // indexer throws KeyNotFoundException.
            return Records.Count == 0 ? new List<Record>() : Records[NonSplittingGroupingValueKey];
        }

        #endregion    
    }
}
