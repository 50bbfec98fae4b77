/*
 * Internal import modes, numbered from zero and starting with Install.
 */
using System;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    enum ImportMode
        {
        Install = 0,
        Upgrade,
        Uninstall,
        Convert
        }
}
