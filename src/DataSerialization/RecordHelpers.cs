/*
 * Maps the data-file placeholders for SQL NULL and for an empty string to the matching SQL
 * literals, comparing without regard to case; any other value is returned unchanged.
 */
using System;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.Utilities.Contracts;
using BrareRio.Utilities.Exceptions;

namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    internal static class RecordHelpers
    {
        public const string NullPlaceHolder = "{@cb_null}";
        public const string EmptyStringPlaceHolder = "{@cb_emptystring}";

        public static string TranscodeValueToSqlLiteral(string serialized)
        {
            // A null argument throws here, because Equals is called on it.
            if (serialized.Equals(NullPlaceHolder, StringComparison.OrdinalIgnoreCase))
                return SqlScripting.NullLiteral;

            if (serialized.Equals(EmptyStringPlaceHolder, StringComparison.OrdinalIgnoreCase))
                return SqlScripting.EmptyAnsiStringLiteral;

            return serialized;
        }
    }
}
