/*
 * Writes one synonym's definition file using the inherited script behaviour; stubbing is the only
 * behaviour it overrides.
 */
namespace BrareRio.DatabaseVersioning.Library.Export
{
    using Configuration;
    using DataAccess.Schema;
    using Utilities.Data;
    using Utilities.Data.Schema;
    using System;

    internal sealed class DatabaseSynonymScripterScript : DatabaseObjectScripterScript<Synonym>
    {
        public DatabaseSynonymScripterScript(ProjectConfiguration configuration, Synonym synonym, string directory, string extension)
            : base(configuration, synonym, directory, extension)
        {            
        }

        /// <summary>
        /// This always throws, so any stubbing request for a synonym fails instead of producing a
        /// placeholder.
        /// </summary>
        protected override string GetStubDefinition(DbContext context)
        {
            throw new NotSupportedException("Stubbing a synonym is not supported.");
        }
    }
}
