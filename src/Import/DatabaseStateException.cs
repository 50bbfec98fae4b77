/*
 * Thrown when a non-empty database may not be dropped, or when its indexes, constraints or
 * triggers cannot be re-enabled.
 */
using System;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    public sealed class DatabaseStateException : InvalidOperationException
    {
        public DatabaseStateException(string message)
            : base(message)
        {
        }
    }
}
