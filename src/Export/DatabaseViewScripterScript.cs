/*
 * Supplies the stub definition for views: a CREATE VIEW in the dbo schema with the view's real
 * column names, each given a placeholder value, and WHERE 1 = 0 so it returns no rows. The column
 * names and types are read from a zero-row query against the view.
 */
using System;
using System.Data;
using System.Text;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DataAccess.Schema;

namespace BrareRio.DatabaseVersioning.Library.Export
{
    internal sealed class DatabaseViewScripterScript : DatabaseObjectScripterScript<Table>
    {
        public DatabaseViewScripterScript(ProjectConfiguration configuration, Table view, string directory, string extension) : base(configuration, view, directory, extension)
        {
        }

        protected override string GetStubDefinition(DbContext context)
        {
            string stubValue = GetStubDefinitionSelectClause(context);

            // Doubling ']' keeps a name with brackets valid inside the [ ] delimiters.
            return string.Format("CREATE VIEW [dbo].[{0}]\r\nAS\r\nSELECT {1}", Schema.Name.Replace("]", "]]"), stubValue);
        }

        private string GetStubDefinitionSelectClause(DbContext context)
        {
            string queryZeroRecords = SqlScripting.QueryTableReturningZeroRecords(Schema.Name);
            using (IDataReader reader = context.Read(queryZeroRecords))
            {
                var sbStub = new StringBuilder();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    sbStub.Append(GetStubValue(i, reader));
                    sbStub.Append(@" AS [" + reader.GetName(i).Replace("]", "]]") + @"]");
                    // Commas go between columns only, not after the last; a view with no columns
                    // yields "SELECT  WHERE 1 = 0".
                    if (i < reader.FieldCount - 1)
                        sbStub.Append(@",");
                }

                sbStub.Append(" WHERE 1 = 0");
                return sbStub.ToString();
            }
        }

        /// <summary>
        /// Type names are matched upper-cased by substring: UNIQUEIDENTIFIER gets the empty GUID
        /// quoted, NVARCHAR or CHAR gets '1', and anything else, such as INT or DATETIME, gets 1.
        /// </summary>
        private static string GetStubValue(int i, IDataReader reader)
        {
            DataTable schema = reader.GetSchemaTable();

            string dataTypeName = reader.GetDataTypeName(i).ToUpper();
            if (dataTypeName.Contains(@"UNIQUE"))
                return @"'" + Guid.Empty + @"'";
            if (dataTypeName.Contains(@"CHAR"))
                return @"'1'";

            return @"1";
        }
    }
}
