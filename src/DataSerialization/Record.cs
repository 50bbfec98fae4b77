/*
 * Holds one data-file row as a list of column=value strings and parses them into a dictionary
 * sorted by name, used for comparison and lookup. Values is what XML and JSON serialization read
 * and write. Cells is excluded from JSON, built on first access, and cached after that.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BrareRio.Utilities.Contracts;
using Newtonsoft.Json;

#endregion

namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    /// <summary>
    ///     Represents a record to be serialized into data files.
    /// </summary>
    [Serializable]
    public sealed class Record
    {
        private IDictionary<string, string> m_Cells;
        internal string SplittingGroupValue;

        [XmlArrayItem("ColumnValue")]
        [JsonProperty("ColumnValue")]
        public List<string> Values = new List<string>();

        /// <summary>Initializes a new instance of the <see cref="Record" /> class.</summary>
        public Record()
        {
        }

        [JsonIgnore]
        public IDictionary<string, string> Cells
        {
            get
            {
                // Once built, the dictionary is reused, so changes made to Values afterwards are
                // not reflected in Cells.
                if (m_Cells == null)
                    return InitializeCells();

                return m_Cells;
            }
        }

        private IDictionary<string, string> InitializeCells()
        {
            if (m_Cells != null)
                return m_Cells;

            IDictionary<string, string> cells = new SortedDictionary<string, string>();

            foreach (string columnValue in Values)
            {
                string name;
                string value;
                ParseValue(columnValue, out name, out value);

                // Add throws if two entries share a column name.
                cells.Add(name, value);
            }

            return m_Cells = cells;
        }

        /// <summary>
        /// Trims the entry, splits at the first '=', and removes every square bracket from the
        /// name. For example, " [Id]=a=b " gives name Id and value a=b. An entry without '=' makes
        /// IndexOf return -1, and Substring then throws.
        /// </summary>
        private static void ParseValue(string originalValue, out string name, out string value)
        {
            const string open = "[";
            const string close = "]";

            originalValue = originalValue.Trim();
            int offsetFirstEqual = originalValue.IndexOf('=');
            name = originalValue.Substring(0, offsetFirstEqual);
            name = name.Replace(open, string.Empty);
            name = name.Replace(close, string.Empty);

            int startOfValue = offsetFirstEqual + 1;
            int lengthOfValue = originalValue.Length - offsetFirstEqual - 1;

            value = originalValue.Substring(startOfValue, lengthOfValue);
        }

        /// <summary>Determines whether this record is a match for the specified record.</summary>
        /// <param name="record">The record.</param>
        /// <returns><c>true</c> if they records are equal; otherwise, <c>false</c>.</returns>
        public bool Matches(Record record)
        {
            Require.Arg("record", record).NotNull();

            // Records match when they have the same column names and ordinally equal values; the
            // order of Values does not matter, because the comparison goes by key.
            if (Cells.Count != record.Cells.Count) return false;

            foreach (string key in Cells.Keys)
            {
                if (!record.Cells.ContainsKey(key)) return false;

                if (string.Equals(Cells[key], record.Cells[key])) continue;

                return false;
            }

            return true;
        }

        public string GetValueOrDefault(string name, string defaultValue)
        {
            // A missing column returns the default, while a column that exists with an empty value
            // returns that empty value.
            if (!Cells.ContainsKey(name)) return defaultValue;

            return Cells[name];
        }
    }
}
