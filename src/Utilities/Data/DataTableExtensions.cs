/*
 * Reads the first column of a DataTable, either of its first row or of every row, typed through
 * DataRow.Field<T>.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Data
{
	internal static class DataTableExtensions
	{
		/// <summary>
		/// Throws DataException on an empty table instead of an index error.
		/// </summary>
		public static T AsScalar<T>(this DataTable dataTable)
		{
			AssertAtLeastOneRow(dataTable);
			AssertAtLeastOneColumn(dataTable);
			return AsScalarCore<T>(dataTable);
		}

		/// <summary>
		/// Returns default(T) when there are no rows, for example 0 for int or null for string.
		/// </summary>
		public static T AsScalarOrDefault<T>(this DataTable dataTable)
		{
			if ((dataTable.Rows.Count == 0) || (dataTable.Rows.Count == 0))
			{
				return default(T);
			}
			return AsScalarCore<T>(dataTable);
		}

		private static T AsScalarCore<T>(this DataTable dataTable)
		{
			return dataTable.Rows[0].Field<T>(0);
		}

		/// <summary>
		/// The column check runs at once, but rows are read only when the result is enumerated. A
		/// table with no rows yields an empty sequence.
		/// </summary>
		public static IEnumerable<T> AsScalars<T>(this DataTable dataTable)
		{
			AssertAtLeastOneColumn(dataTable);

			return dataTable
				.AsEnumerable()
				.Select(row => row.Field<T>(0));
		}

		private static void AssertAtLeastOneRow(DataTable dataTable)
		{
			if (dataTable.Rows.Count == 0)
			{
				throw new DataException("Data table contains no rows.");
			}
		}

		private static void AssertAtLeastOneColumn(DataTable dataTable)
		{
			if (dataTable.Columns.Count == 0)
			{
				throw new DataException("Data table contains no columns.");
			}
		}
	}
}
