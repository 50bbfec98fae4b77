/*
 * Tells whether an exception, or any exception nested inside it, is a SQL Server foreign-key
 * conflict or duplicate-key error.
 */
using System;
using System.Data.SqlClient;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Data
{
	internal static class SqlExceptionExtensions
	{
		/// <summary>
		/// 547 is the constraint-conflict error. 2601 and 2627 are duplicate keys in a unique index
		/// and in a unique or primary key constraint.
		/// </summary>
		private const int ForeignKeyErrorNumber = 547;
		private const int UniqueIndexErrorNumber = 2601;
		private const int UniqueConstraintKeyErrorNumber = 2627;

		public static bool IsForeignKeyException(this Exception exception)
		{
			if (exception is SqlException && ((exception as SqlException).Number == ForeignKeyErrorNumber))
			{
				return true;
			}
			// Recursing through InnerException finds a SqlException even when it is wrapped in
			// other exceptions.
			if (exception.InnerException != null)
			{
				return IsForeignKeyException(exception.InnerException);
			}
			return (false);
		}

		public static bool IsUniqueConstraintKeyException(this Exception exception)
		{
			var sqlException = exception as SqlException;
			if (sqlException != null)
			{
				var number = sqlException.Number;
				if ((number == UniqueIndexErrorNumber) || (number == UniqueConstraintKeyErrorNumber))
				{
					return true;
				}
			}
			if (exception.InnerException != null)
			{
				return IsUniqueConstraintKeyException(exception.InnerException);
			}
			return (false);
		}
	}
}
