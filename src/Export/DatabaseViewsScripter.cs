/*
 * Fits views into the generic object scripter, representing each view with the Table schema type.
 * It supplies the "Views" folder, the source of view schemas and names, the view writer that can
 * build stubs, and the drop statement.
 */
using System.Collections.Generic;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.Data.Schema;
using BrareRio.DataAccess.Schema;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class DatabaseViewsScripter : DatabaseObjectScripter<Table>
    {
        #region Constants

        private const string ViewsDirectoryName = "Views";

        #endregion

        public DatabaseViewsScripter(ProjectConfiguration configuration)
            : base(configuration, ViewsDirectoryName)
        {
        }

        #region Overrides of DatabaseObjectScripter<Table>

        protected override int Count
        {
            // The count comes from the configured component definition, not from the views found
            // in the database.
            get { return Configuration.ComponentDefinition.Views.Count; }
        }

        protected override IEnumerable<Table> GetObjectSchemas(DbContext context)
        {
            return context.GetViews();
        }

        protected override IEnumerable<string> GetObjectNames(DbContext context)
        {
            return context.GetViewNames();
        }

        protected override DatabaseObjectScripterScript<Table> CreateObjectScript(Table schema)
        {
            // Uses the view-specific writer so stub views are built from the view's columns
            // instead of its full definition.
            return new DatabaseViewScripterScript(Configuration, schema, DirectoryPath, Extension);
        }

        protected override string CreateDropObjectScript(DbContext context, string name)
        {
            return SqlScripting.DropViewStatement(context, name);
        }

        #endregion
    }
}
