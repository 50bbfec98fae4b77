// Stand-in for SQL Server: values typed by the SQL type of their column, with T-SQL's conversions
// and comparisons (text compares without regard to case or trailing spaces).
using System;
using System.Globalization;

namespace BrareRio.StandIns.SqlServer
{
    /// <summary>
    /// Gives values the CLR type of their SQL column and applies T-SQL's conversions, comparisons
    /// and arithmetic to them, raising SQL Server's error numbers through SqlErrors. Unlike SQL
    /// Server, datetime values keep DateTime's full precision rather than being rounded to steps of
    /// 1/300 second, and a decimal's precision is never checked; only its scale is applied.
    /// </summary>
    internal static class SqlValues
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static Type ClrType(string sqlType)
        {
            switch (sqlType)
            {
                case "int": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "decimal": case "numeric": case "money": case "smallmoney": return typeof(decimal);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "datetime": case "datetime2": case "date": case "smalldatetime": return typeof(DateTime);
                case "uniqueidentifier": return typeof(Guid);
                case "binary": case "varbinary": case "image": case "timestamp": case "rowversion": return typeof(byte[]);
                default: return typeof(string);
            }
        }

        /// <summary>The SQL type that a value of this CLR type has when no column gives one.</summary>
        public static string SqlTypeOf(Type type)
        {
            if (type == typeof(int)) return "int";
            if (type == typeof(long)) return "bigint";
            if (type == typeof(short)) return "smallint";
            if (type == typeof(byte)) return "tinyint";
            if (type == typeof(bool)) return "bit";
            if (type == typeof(decimal)) return "decimal";
            if (type == typeof(double)) return "float";
            if (type == typeof(float)) return "real";
            if (type == typeof(DateTime)) return "datetime";
            if (type == typeof(Guid)) return "uniqueidentifier";
            if (type == typeof(byte[])) return "varbinary";
            return "nvarchar";
        }

        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return null;
                case DateTime date: return date.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
                case byte[] bytes: return System.Convert.ToBase64String(bytes);
                case bool flag: return flag ? "1" : "0";
                default: return System.Convert.ToString(value, Invariant);
            }
        }

        public static object FromText(string text, ColumnModel column)
        {
            if (text == null) return null;
            return ClrType(column.Type) == typeof(byte[]) ? System.Convert.FromBase64String(text) : ForColumn(text, column);
        }

        /// <summary>Converts a value for a column, giving decimals the column's scale.</summary>
        public static object ForColumn(object value, ColumnModel column)
        {
            value = Convert(value, column.Type);
            if (value is decimal number && column.Scale > 0)
                value = decimal.Round(number, column.Scale) + new decimal(0, 0, 0, false, (byte)column.Scale);
            return value;
        }

        /// <summary>Converts a value to a SQL type, as an implicit conversion or CAST does.</summary>
        public static object Convert(object value, string sqlType)
        {
            if (value == null) return null;
            Type target = ClrType(sqlType);
            if (value.GetType() == target) return value;
            try
            {
                if (target == typeof(string)) return ToDisplay(value);
                if (target == typeof(bool))
                {
                    if (value is string s)
                    {
                        s = s.Trim();
                        if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                        if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                        return decimal.Parse(s, NumberStyles.Float, Invariant) != 0;
                    }
                    return System.Convert.ToDecimal(value, Invariant) != 0;
                }
                if (target == typeof(DateTime))
                {
                    if (value is string s) return DateTime.Parse(s.Trim(), Invariant, DateTimeStyles.AllowWhiteSpaces);
                    return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(value, Invariant));
                }
                if (target == typeof(Guid)) return Guid.Parse(System.Convert.ToString(value, Invariant).Trim());
                if (target == typeof(byte[])) return value as byte[] ?? throw new InvalidCastException();
                if (value is bool b) value = b ? 1 : 0;
                // Text headed for an integer type is read as a decimal and cut toward zero below,
                // so '2.7' becomes 2 here, while SQL Server refuses that CAST to int with error
                // 245.
                if (value is string text) value = decimal.Parse(text.Trim(), NumberStyles.Float, Invariant);
                if (target == typeof(decimal) || target == typeof(double) || target == typeof(float))
                    return System.Convert.ChangeType(value, target, Invariant);
                // A value outside the target's range, such as 300 for tinyint, fails with error
                // 245 here, whereas SQL Server reports an arithmetic overflow error.
                return System.Convert.ChangeType(Math.Round(System.Convert.ToDecimal(value, Invariant), MidpointRounding.ToZero), target, Invariant);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw SqlErrors.Create(245, $"Conversion failed when converting the value '{ToDisplay(value)}' to data type {sqlType}.");
            }
        }

        public static string ToDisplay(object value)
        {
            switch (value)
            {
                case DateTime date: return date.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
                case bool flag: return flag ? "1" : "0";
                default: return System.Convert.ToString(value, Invariant);
            }
        }

        public static bool IsNumber(object value)
        {
            return value is int || value is long || value is short || value is byte || value is decimal
                || value is double || value is float || value is bool;
        }

        /// <summary>Compares two values; null when either is NULL.</summary>
        public static int? Compare(object a, object b)
        {
            if (a == null || b == null) return null;
            if (IsNumber(a) && IsNumber(b))
            {
                if (a is double || a is float || b is double || b is float)
                    return System.Convert.ToDouble(a is bool ba ? (ba ? 1 : 0) : a, Invariant)
                        .CompareTo(System.Convert.ToDouble(b is bool bb ? (bb ? 1 : 0) : b, Invariant));
                return ToDecimal(a).CompareTo(ToDecimal(b));
            }
            if (a is DateTime || b is DateTime)
                return ((DateTime)Convert(a, "datetime")).CompareTo((DateTime)Convert(b, "datetime"));
            if (a is Guid || b is Guid)
                return ((Guid)Convert(a, "uniqueidentifier")).CompareTo((Guid)Convert(b, "uniqueidentifier"));
            if (IsNumber(a) || IsNumber(b))
                return ToDecimal(IsNumber(a) ? a : Convert(a, "decimal")).CompareTo(ToDecimal(IsNumber(b) ? b : Convert(b, "decimal")));
            return string.Compare(ToDisplay(a).TrimEnd(), ToDisplay(b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        public static decimal ToDecimal(object value)
        {
            return value is bool flag ? (flag ? 1 : 0) : System.Convert.ToDecimal(value, Invariant);
        }

        /// <summary>+, -, *, / and % as T-SQL does them on numbers, text and dates.</summary>
        public static object Arithmetic(char op, object a, object b)
        {
            if (a == null || b == null) return null;
            if (op == '+' && (a is string || b is string) && !(IsNumber(a) || IsNumber(b)))
                return ToDisplay(a) + ToDisplay(b);
            if (a is DateTime date && (op == '+' || op == '-'))
                return date.AddDays((op == '-' ? -1 : 1) * System.Convert.ToDouble(b is bool f ? (f ? 1 : 0) : b, Invariant));
            if (a is string) a = Convert(a, b is int || b is long ? "bigint" : "decimal");
            if (b is string) b = Convert(b, a is int || a is long ? "bigint" : "decimal");
            if (a is double || a is float || b is double || b is float)
            {
                double x = System.Convert.ToDouble(ToDecimalOrDouble(a), Invariant), y = System.Convert.ToDouble(ToDecimalOrDouble(b), Invariant);
                switch (op)
                {
                    case '+': return x + y;
                    case '-': return x - y;
                    case '*': return x * y;
                    case '/': return y == 0 ? throw DivideByZero() : x / y;
                    // The stub gives a remainder for float operands, while SQL Server does not
                    // accept float in the % operator and raises an error.
                    default: return x % y;
                }
            }
            bool integral = !(a is decimal) && !(b is decimal);
            decimal m = ToDecimal(a), n = ToDecimal(b);
            decimal result;
            switch (op)
            {
                case '+': result = m + n; break;
                case '-': result = m - n; break;
                case '*': result = m * n; break;
                case '/':
                    if (n == 0) throw DivideByZero();
                    result = integral ? Math.Truncate(m / n) : m / n;
                    break;
                default:
                    if (n == 0) throw DivideByZero();
                    result = m % n;
                    break;
            }
            if (!integral) return result;
            // An int result beyond the int range becomes a long here, whereas SQL Server raises an
            // arithmetic overflow error for int arithmetic such as 2147483647 + 1.
            return a is long || b is long || result > int.MaxValue || result < int.MinValue ? (object)(long)result : (int)result;
        }

        private static object ToDecimalOrDouble(object value)
        {
            return value is bool flag ? (flag ? 1 : 0) : value;
        }

        private static Exception DivideByZero()
        {
            return SqlErrors.Create(8134, "Divide by zero error encountered.");
        }
    }
}
