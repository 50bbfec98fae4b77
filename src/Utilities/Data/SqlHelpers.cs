/*
 * Small string helpers for building SQL text: stripping a few control characters, doubling single
 * quotes for literals, and adding or removing one layer of bracket or double-quote delimiters
 * around an identifier part.
 */
using System;
using System.Linq;
using System.Text;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Data
{
    internal static class SqlHelpers
    {
        /// <summary>
        /// Apply common scrubbing to a value.
        /// </summary>
        /// <param name="rawValue">The original unscrubbed value.</param>
        /// <returns>A scrubbed value.</returns>
        internal static string ScrubValue(string rawValue)
        {
            // A null rawValue throws at Length. Characters 0x00, 0x01 and 0x7F are dropped and all
            // others kept, so a, U+0001, b, U+007F becomes "ab".
            StringBuilder sb = new StringBuilder(rawValue.Length);
            foreach (char c in rawValue)
            {
                // remove delete control character or control characters 0x00 and 0x01
                if ((Convert.ToInt32(c) != 0x7F) && (Convert.ToInt32(c) > 0x01))
                    sb.Append(c);
            }

            rawValue = sb.ToString();
            return rawValue;
        }

        public static string SqlEncode(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Strips exactly one enclosing pair and leaves inner doubled brackets as they are, so
        /// [a]]b] gives a]]b.
        /// </summary>
        public static string DecodeDelimitedIdentifierPart(string identifier)
        {
            string result;

            if ((identifier.StartsWith("[") && identifier.EndsWith("]")) ||
                (identifier.StartsWith("\"") && identifier.EndsWith("\"")))
            {
                result = identifier.Substring(1, identifier.Length - 2);
            }
            else
            {
                result = identifier;
            }

            return result;
        }

        /// <summary>
        /// A name containing either bracket is wrapped in double quotes instead, without escaping:
        /// x gives [x], while a]b gives "a]b".
        /// </summary>
        public static string EncodeToDelimitedIdentifierPart(string name)
        {
            if (name.Contains("[") || name.Contains("]"))
                return $"\"{name}\"";
            return $"[{name}]";
        }
    }
}
