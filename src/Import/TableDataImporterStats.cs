/*
 * Counts inserted, updated and deleted rows. [DynamicValue] exposes them to substitution
 * templates, and Any is true when any count is positive.
 */
namespace BrareRio.DatabaseVersioning.Library.Import
{
    using BrareRio.Utilities.Text.DynamicSubstitution;

    internal class TableDataImporterStats : IDynamicValueProvider
    {
        [DynamicValue] public int Inserted { get; set; }
        [DynamicValue] public int Updated { get; set; }
        [DynamicValue] public int Deleted { get; set; }

        public bool Any()
        {
            return Inserted > 0 || Updated > 0 || Deleted > 0;
        }
    }
}
