using System;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// A delta script version with strict rules governing its comparison.
    /// </summary>
    internal sealed class DeltaScriptVersion : IComparable<DeltaScriptVersion>
    {
        /// <summary>
        /// The parameterless constructor gives version 00.00.0000.
        /// </summary>
        public DeltaScriptVersion()
        {
        }

        public DeltaScriptVersion(int major, int minor, int sequence)
        {
            Major = major;
            Minor = minor;
            Sequence = sequence;
        }

        public int Major { get; private set; }

        public int Minor { get; private set; }

        public int Sequence { get; private set; }

        public static bool operator ==(DeltaScriptVersion left, DeltaScriptVersion right)
        {
            // test for reference match -- this could be all that we need
            if (ReferenceEquals(left, right)) return true;

            // we have at least one null in the mix
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return false;

            // compare contents
            return left.Major == right.Major && left.Minor == right.Minor && left.Sequence == right.Sequence;
        }

        public static bool operator !=(DeltaScriptVersion left, DeltaScriptVersion right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Ordering operators return false when either side is null, so a null is neither greater
        /// nor less than anything and neither &gt;= nor &lt;= even itself.
        /// </summary>
        public static bool operator >(DeltaScriptVersion left, DeltaScriptVersion right)
        {
            // if we're comparing to null, false
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return false;

            // all other time
            return left.CompareTo(right) == 1;
        }

        public static bool operator >=(DeltaScriptVersion left, DeltaScriptVersion right)
        {
            // if we're comparing to null, false
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return false;

            // all other time
            return left.CompareTo(right) != -1;
        }

        public static bool operator <(DeltaScriptVersion left, DeltaScriptVersion right)
        {
            // if we're comparing to null, false
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return false;

            // all other time
            return left.CompareTo(right) == -1;
        }

        public static bool operator <=(DeltaScriptVersion left, DeltaScriptVersion right)
        {
            // if we're comparing to null, false
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return false;

            // all other time
            return left.CompareTo(right) != 1;
        }

        /// <summary>
        /// Compares major, then minor, then sequence; a null argument counts as smaller.
        /// </summary>
        public int CompareTo(DeltaScriptVersion version)
        {
            // anything > null
            if (ReferenceEquals(version, null))
                return 1;
            if (Major != version.Major)
                return Major.CompareTo(version.Major);
            if (Minor != version.Minor)
                return Minor.CompareTo(version.Minor);

            return Sequence.CompareTo(version.Sequence);
        }

        public override bool Equals(object obj)
        {
            var otherVersion = obj as DeltaScriptVersion;
            if (ReferenceEquals(otherVersion, null)) return false;

            return CompareTo(otherVersion) == 0;
        }

        /// <summary>
        /// Combines the same three parts Equals compares, so equal versions hash alike; e.g. 1.2.3
        /// gives ((17*23+1)*23+2)*23+3.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 17;
            hash = hash * 23 + Major.GetHashCode();
            hash = hash * 23 + Minor.GetHashCode();
            hash = hash * 23 + Sequence.GetHashCode();

            return hash;
        }

        public override string ToString()
        {
            // Zero-padded so string order matches numeric order up to 99.99.9999, e.g. 01.02.0003.
            return $"{Major:D2}.{Minor:D2}.{Sequence:D4}";
        }
    }
}
