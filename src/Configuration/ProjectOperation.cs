/*
 * Lists the operations a project can run; Import is zero and the rest follow consecutively.
 */
using System;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    public enum ProjectOperation
        {
        Import = 0,
        Export,
        Update,
        Install,
        Upgrade,
        Uninstall,
        DropDatabase,
        DataDiff,
        Convert,
        Baseline
        }
}
