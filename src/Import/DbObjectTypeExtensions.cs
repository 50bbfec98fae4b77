/*
 * Maps DbObjectType values to text: a folder name for five object kinds and a plural display label
 * for a wider set of kinds. Both methods throw ArgumentOutOfRangeException for any value their
 * switch does not list, so a new enum member needs a matching case here before it is passed to
 * either method.
 */
using System;
using BrareRio.DataAccess;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Common helper methods for working with <see cref="DbObjectType"/> types.
    /// </summary>
    internal static class DbObjectTypeExtensions
    {
        /// <summary>
        /// Only Column, View, Procedure, Function and Synonym have a folder name; Table, Index and
        /// every other kind fall to the default case and throw.
        /// </summary>
        internal static string ExpectedFolderName(this DbObjectType objectType)
        {
            switch (objectType)
            {
                case DbObjectType.Column:
                    return @"Columns";
                case DbObjectType.View:
                    return @"Views";
                case DbObjectType.Procedure:
                    return @"Procedures";
                case DbObjectType.Function:
                    return @"Functions";
                case DbObjectType.Synonym:
                    return @"Synonyms";
                default:
                    throw new ArgumentOutOfRangeException(nameof(objectType));
            }
        }

        /// <summary>
        /// Covers every kind named in the cases below, including Table and the constraint kinds;
        /// note that Index becomes "Indices" and CreateTableStatement becomes the three-word label
        /// "Create Table Statements".
        /// </summary>
        internal static string PrettyPluralName(this DbObjectType objectType)
        {
            switch (objectType)
            {
                case DbObjectType.Column:
                    return @"Columns";
                case DbObjectType.Table:
                    return @"Tables";
                case DbObjectType.View:
                    return @"Views";
                case DbObjectType.Procedure:
                    return @"Procedures";
                case DbObjectType.Function:
                    return @"Functions";
                case DbObjectType.CreateTableStatement:
                    return @"Create Table Statements";
                case DbObjectType.Sequence:
                    return @"Sequences";
                case DbObjectType.Synonym:
                    return @"Synonyms";
                case DbObjectType.Trigger:
                    return @"Triggers";
                case DbObjectType.PrimaryKey:
                    return @"Primary Keys";
                case DbObjectType.ForeignKey:
                    return @"Foreign Keys";
                case DbObjectType.Check:
                    return @"Checks";
                case DbObjectType.UniqueKey:
                    return @"Unique Keys";
                case DbObjectType.Index:
                    return @"Indices";
                default:
                    throw new ArgumentOutOfRangeException(nameof(objectType));
            }
        }
    }
}
