// Stand-in for the maker's utility library (BrareRio.Utilities.Text): case-insensitive string helpers.
using System;

namespace BrareRio.Utilities.Text
{
    public static class StringExtensions
    {
        public static bool EqualsNoCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsWithNoCase(this string value, string prefix)
        {
            return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EndsWithNoCase(this string value, string suffix)
        {
            return value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        public static int IndexOfNoCase(this string value, string part)
        {
            return value.IndexOf(part, StringComparison.OrdinalIgnoreCase);
        }

        public static string ReplaceNoCase(this string value, string oldValue, string newValue)
        {
            return value.Replace(oldValue, newValue ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
    }
}
