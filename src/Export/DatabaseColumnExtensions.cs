namespace BrareRio.DatabaseVersioning.Library.Export
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using DataAccess.Schema;
    using DataSerialization;
    using Utilities.Data;

    internal static class DatabaseColumnExtensions
    {
        internal static bool TryGetValuePair(this Column column, object value, out string pair)
        {
            if (column.IncludeValue(value))
            {
                string quotedValue = column.GetFormattedValue(value);
                pair = $"[{column.Name}]={quotedValue}";
                return true;
            }

            // Since the column's value is either null or falsely equivalent to the column's default value, then we can
            // be sure to include these placeholders to later translate to values during the import process.
            ColumnDefault columnDefault = column.GetColumnDefault();

            if (value is DBNull && columnDefault.Type == ColumnDefaultType.None)
            {                
                pair = $"[{column.Name}]={RecordHelpers.NullPlaceHolder}";
                return true;
            }

            // Empty character data is written as a placeholder so it can be told apart from a missing value.
            if (value.GetType() != typeof (DBNull) && column.IsCharacterData && value.ToString().Length == 0)
            {
                pair = $"[{column.Name}]={RecordHelpers.EmptyStringPlaceHolder}";
                return true;
            }

            pair = null;
            return false;
        }

        /// <summary>
        /// Primary key values are always exported so records can be matched on import. Other values
        /// are left out when they equal the column default.
        /// </summary>
        private static bool IncludeValue(this Column column, object value)
        {
            // The primary key must always be in the exported dataset.
            if (column.IsPrimaryKey)
            {
                return true;
            }

            // Exclusion is based on whether the value is equivalent to the columns default value.
            return !column.IsDefaultEquivalentToValue(value);
        }

        /// <summary>
        /// DateTime values are written with millisecond precision in invariant culture, for example
        /// 2020-01-02 03:04:05.678. Other non-null values are converted invariantly, then scrubbed.
        /// DBNull goes to DataFormat as null.
        /// </summary>
        private static string GetFormattedValue(this Column column, object value)
        {
            string formattedValue = null;

            if (value is DateTime)
            {
                formattedValue = ((DateTime) value).ToString(@"yyyy-MM-dd HH:mm:ss.fff",
                    CultureInfo.InvariantCulture);
            }
            else if (value != DBNull.Value)
            {
                formattedValue =
                     Convert.ToString(value, CultureInfo.InvariantCulture);
                formattedValue = SqlHelpers.ScrubValue(formattedValue);
            }

            formattedValue = column.DataFormat(formattedValue);
            return formattedValue;
        }

        /// <summary>
        /// Binary columns are always excluded. The named exclusions are matched by exact,
        /// case-sensitive column name.
        /// </summary>
        internal static bool IsExcluded(this Column column, List<string> excludeColumns)
        {
            if (column.IsBinaryData)
            {
                // Binary data is not supported on transfer.
                // We only exclude data, not meta-data.
                return true;
            }

            if (excludeColumns != null)
            {
                if (excludeColumns.Contains(column.Name))
                {
                    return true;
                }
            }

            return false;
        }

        internal static string CleanDefaultValue(this Column column)
        {
            ColumnDefault columnDefault = column.GetColumnDefault();
            return columnDefault.Type == ColumnDefaultType.None ? null : columnDefault.Value;
        }

        /// <summary>
        /// An empty value with no default counts as equivalent, so it is left out. Boolean columns
        /// compare an integer default with "True"/"False" text; for example, default 1 matches
        /// "True". Other types use a culture-sensitive string comparison.
        /// </summary>
        private static bool IsDefaultEquivalentToValue(this Column column, object value)
        {
            string defaultValue = column.CleanDefaultValue();
            string stringValue = value.ToString();
            if (string.IsNullOrEmpty(stringValue)
                &&
                string.IsNullOrEmpty(defaultValue)
                )
            {
                return true;
            }

            if (column.IsUniqueIdentifierData)
            {
                return string.Compare(defaultValue, stringValue, StringComparison.OrdinalIgnoreCase) == 0;
            }

            // MySQL by default stores boolean values as such e.g. (1, 0)
            // The exported dataset is of the database ADO provider type string e.g. (True, False) etc...
            // Taking that into account for traditional comparison.
            if (column.IsBooleanData)
            {
                bool boolean;
                int database;

                if (int.TryParse(defaultValue, out database)
                    &&
                    bool.TryParse(stringValue, out boolean))
                {
                    // Convert integer boolean representation to native boolean
                    bool databaseBoolean = Convert.ToBoolean(database);

                    // Respond with traditional logical equivalence check
                    return databaseBoolean == boolean;
                }
            }


            // Consider the column equivalent if the string comparison resolves to 0
            return string.Compare(defaultValue, stringValue) == 0;
        }
    }
}
