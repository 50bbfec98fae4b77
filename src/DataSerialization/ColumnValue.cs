/*
 * Holds one column's identifier and SQL literal, parsed from a serialized "identifier=value"
 * string, and renders them as SET assignments or WHERE predicates. The plain name is decoded from
 * the identifier on first use and cached.
 */
using BrareRio.DatabaseVersioning.Library.Utilities.Data;

namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    internal class ColumnValue
    {
        /// <summary>
        /// Null until Name is first read, so the identifier is decoded once at most.
        /// </summary>
        private string m_Name;

        public ColumnValue(string identifier, string literalValue)
        {
            Identifier = identifier;
            LiteralValue = literalValue;
        }

        public string Identifier { get; private set; }

        public string LiteralValue { get; private set; }

        public string Name
        {
            get
            {
                if (m_Name == null)
                {
                    m_Name = SqlHelpers.DecodeDelimitedIdentifierPart(Identifier);
                }

                return m_Name;
            }
        }

        public string ToSetExpression()
        {
            return $"{Identifier} = {LiteralValue}";
        }

        public string ToEqualityPredicate()
        {
            // NULL never equals anything, so a NULL value is matched with IS NULL.
            if (LiteralValue.Equals(SqlScripting.NullLiteral, System.StringComparison.OrdinalIgnoreCase))
                return $"{Identifier} IS NULL";

            return $"{Identifier} = {LiteralValue}";
        }

        /// <summary>
        /// Splits at the first '=' only, so "[Note]=a=b" gives identifier "[Note]" and raw value
        /// "a=b" before transcoding; with no '=' pos is -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ColumnValue Parse(string serialized)
        { 
            int pos = serialized.IndexOf("=");

            string identifier = serialized.Substring(0, pos);
            string value = serialized.Substring(pos + 1);                        
            string literal = RecordHelpers.TranscodeValueToSqlLiteral(value);
            
            return new ColumnValue(identifier, literal);
        }
    }
}
