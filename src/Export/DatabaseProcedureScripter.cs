/*
 * Fits stored procedures into the generic object scripter by supplying the "Procedures" folder,
 * the source of procedure schemas and names, the per-procedure file writer and the drop statement.
 */
using System.Collections.Generic;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.Data.Schema;
using BrareRio.DataAccess.Schema;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class DatabaseProcedureScripter : DatabaseObjectScripter<Procedure>
    {
        #region Constants

        private const string ProcedureDirectoryName = "Procedures";

        #endregion

        public DatabaseProcedureScripter(ProjectConfiguration configuration)
            : base(configuration, ProcedureDirectoryName)
        {
        }

        #region Overrides of DatabaseObjectScripter<Procedure>

        /// <summary>
        /// The count comes from the configured component definition, not from the procedures found
        /// in the database.
        /// </summary>
        protected override int Count
        {
            get { return Configuration.ComponentDefinition.Procedures.Count; }
        }

        protected override IEnumerable<Procedure> GetObjectSchemas(DbContext context)
        {
            return context.GetProcedures();
        }

        protected override IEnumerable<string> GetObjectNames(DbContext context)
        {
            return context.GetProcedureNames();
        }

        protected override DatabaseObjectScripterScript<Procedure> CreateObjectScript(Procedure schema)
        {
            // Each writer shares this scripter's directory and extension, so all procedure files
            // land in the same folder.
            return new DatabaseProcedureScripterScript(Configuration, schema, DirectoryPath, Extension);
        }

        protected override string CreateDropObjectScript(DbContext context, string name)
        {
            return SqlScripting.DropProcedureStatement(context, name);
        }

        #endregion
    }
}
