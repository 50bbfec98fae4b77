using System;
using System.Collections.Generic;
using BrareRio.DataAccess;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// A comparer used for sorting objects based on installation order.
    /// </summary>
    internal sealed class ObjectGeneratorComparerInstallOrder : Comparer<ObjectGenerator>
    {
        /// <summary>
        /// Nulls sort after every generator, and two nulls are equal.
        /// </summary>
        public override int Compare(ObjectGenerator x, ObjectGenerator y)
        {
            // handle a NULL comparison scenario
            if (x == null || y == null)
            {
                if (x == null)
                {
                    return y == null ? 0 : 1;
                }
                return -1;
            }

            // get their weights
            var xWeight = GetInstallOrderForObjectType(x.ObjectType);
            var yWeight = GetInstallOrderForObjectType(y.ObjectType);

            // if we don't have the same weight
            if (xWeight != yWeight)
            {
                // Functions come first, then synonyms, views and procedures, so later objects can
                // refer to earlier ones; every other type goes last.
                return xWeight.CompareTo(yWeight);
            }

            // we have the same weight, sort by name
            return string.CompareOrdinal(x.ObjectName, y.ObjectName);
        }

        private static int GetInstallOrderForObjectType(DbObjectType objectType)
        {
            switch (objectType)
            {
                case DbObjectType.Function:
                    return 0;
                case DbObjectType.Synonym:
                    return 1;
                case DbObjectType.View:
                    return 2;
                case DbObjectType.Procedure:
                    return 3;
                default:
                    // Unknown types share the largest weight and so sort among themselves by name
                    // only.
                    return int.MaxValue;
            }
        }
    }
}
