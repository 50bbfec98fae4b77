/*
 * Flags for data loading; UpgradeOnly implicitly takes the value one.
 */
using System;

namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    [Flags]
    public enum LoadOptions
        {
        None = 0,
        UpgradeOnly
        }
}
