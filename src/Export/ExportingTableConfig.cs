/*
 * Turns one table's export settings into a SELECT query for loading its rows, plus the include and
 * exclude column lists used while writing them. The constructor builds everything in a fixed
 * order: column lists from the effective pattern, then the select list, then an optional computed
 * grouping column, then the full statement with WHERE and ORDER BY. StatementInterpolator rewrites
 * !column! tokens in the grouping query into table-qualified names. When data is split,
 * SplitDataColumnName reports which column holds the split value.
 */
namespace BrareRio.DatabaseVersioning.Library.Export
{
    using Configuration;
    using DataAccess.Schema;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Utilities.Data;
    using Utilities.Data.Schema;

    internal class ExportingTableConfig : IDisposable
    {
        private TableConfig m_TableConfig;
        private string m_SelectColumnList;
        private readonly string m_GroupingColumnAlias;

        public ExportingTableConfig(DbContext context, TableConfig tableConfig, string groupingColumnAlias)
        {
            m_TableConfig = tableConfig;
            m_GroupingColumnAlias = groupingColumnAlias;

            Context = context;

            IncludeColumns = new List<string>();
            ExcludeColumns = new List<string>();

            // Order matters: BuildSelectColumnsList assigns the select list outright, so the
            // grouping column must be appended after it, and BuildLoadStatement reads the finished
            // list.
            ConfigureColumns();
            BuildSelectColumnsList();
            AppendGroupingColumn();
            BuildLoadStatement();
        }

        private void AppendGroupingColumn()
        {
            if (!string.IsNullOrEmpty(m_TableConfig.GroupColumn)
                &&
                !string.IsNullOrEmpty(m_TableConfig.GroupValueRetrieveQuery))
            {
                // For example, with alias "Grp" and query "SELECT MAX(!Id!) FROM X" on table
                // Orders, ", (SELECT MAX([Orders].[Id]) FROM X) as Grp" is appended, giving "*,
                // (...) as Grp" when all columns are selected.
                string appendGroupColumnSnippet = ", ({0}) as " + m_GroupingColumnAlias;

                string groupingStatement = m_TableConfig.GroupValueRetrieveQuery;

                groupingStatement = InterpolateStatementWithColumnNamesFromTable(groupingStatement, m_TableConfig.TableName);

                // Prepend the stmt with important syntax.
                m_SelectColumnList += string.Format(appendGroupColumnSnippet, groupingStatement, m_GroupingColumnAlias);

                // Don't know if this is the best decision, exclude column by default for grouping occurrences.
                ExcludeColumns.Add(m_GroupingColumnAlias);
            }
        }

        private void ConfigureColumns()
        {
            var pattern = m_TableConfig.EffectivePattern;

            // The null-conditional only covers these lists; BuildLoadStatement later reads
            // EffectivePattern directly.
            pattern?.ExcludeColumns.ForEach(x => ExcludeColumns.Add(x));

            pattern?.IncludeColumns.ForEach(x => IncludeColumns.Add(x));
        }

        private void BuildSelectColumnsList()
        {
            // An empty include list means all columns, so "*" is used and the table schema is
            // never consulted.
            if (IncludeColumns.Count == 0 || IncludeColumns.Contains(@"*"))
            {
                m_SelectColumnList = "*";
                return;
            }

            Table table = Context.TransactionSchema.GetTableByName(m_TableConfig.TableName);

            string internalColumnNameList = "";
            string commaOrEmpty = "";

            // Put the Primary key(s) first.
            foreach (var primaryKeyColumn in table.PrimaryKeyColumnNames)
            {
                internalColumnNameList = internalColumnNameList + commaOrEmpty + "[" + primaryKeyColumn + "]";

                if(commaOrEmpty.Length == 0)
                {
                    commaOrEmpty = ", ";
                }
            }

            // Include columns are appended in configured order after the keys, skipping any key
            // column so it is not listed twice.
            foreach (var columnName in IncludeColumns)
            {
                Column column = table.GetColumnByName(columnName);

                // Primary keys are always at the front of this list, so no need to check.
                if (column.IsPrimaryKey == false)
                {
                    // Because we are having to use a column list instead of '*', this has to be explicit.
                    internalColumnNameList += commaOrEmpty + column;

                    if (commaOrEmpty.Length == 0)
                    {
                        commaOrEmpty = ", ";
                    }
                }
            }

            // The first column added switches the separator to ", ", so the list never starts with
            // a comma.
            m_SelectColumnList = internalColumnNameList;
        }

        private static string InterpolateStatementWithColumnNamesFromTable(string statement, string tableName)
        {
            // Format column name tokens and resolve table targets

            return StatementInterpolator.InterpolateStatementWithColumnNamesFromTable(
                statement,
                tableName);
        }

        private void BuildLoadStatement()
        {
            // This throws InvalidOperationException carrying the table name in Data, rather than
            // building "SELECT  FROM".
            if (string.IsNullOrEmpty(m_SelectColumnList))
            {
                // Should've been validated earlier, sanity check for diagnosing misconfiguration
                var exception = new InvalidOperationException("Column list empty, error configuring table export options.");
                exception.Data.Add("TableName", m_TableConfig.TableName);
                throw exception;
            }

            // For example, table Orders with WHERE "Active = 1" and primary key Id gives "SELECT *
            // FROM [Orders] WHERE Active = 1 ORDER BY [Id]".
            var statement = new StringBuilder("SELECT " + m_SelectColumnList + " FROM [" + m_TableConfig.TableName + "]");

            // Append WHERE
            if (!string.IsNullOrWhiteSpace(m_TableConfig.WhereClause))
            {
                statement.Append(@" WHERE ");
                statement.Append(m_TableConfig.WhereClause);
            }

            // Append ORDER
            if (!string.IsNullOrWhiteSpace(m_TableConfig.EffectivePattern.OrderByClause))
            {
                // User omits ORDER BY when defining.
                statement.Append(" ORDER BY ");
                statement.Append(m_TableConfig.EffectivePattern.OrderByClause);
            }
            else
            {
                // Order by the PK, need this for transfer operation.
                string orderBy = GetOrderByClause();

                // A table with no primary key columns yields an empty string, so no ORDER BY is
                // added and row order is left to the database.
                if(orderBy.Length > 0)
                {
                    statement.Append(@" ORDER BY ");
                    statement.Append(orderBy);
                }
            }

            LoadDataQuery = statement.ToString();
        }

        /// <summary>
        /// Builds a comma-separated list of bracketed primary key names in sorted order, e.g. keys
        /// Id and Code give "[Code],[Id]".
        /// </summary>
        private string GetOrderByClause()
        {
            Table table = Context.TransactionSchema.GetTableByName(m_TableConfig.TableName);
            bool first = true;
            string orderBy = "";

            // Need to sort these to guarentee uniformity.
            var sortedColumns = (string[])table.PrimaryKeyColumnNames.Clone();
            // The copy is sorted so the table's own key array keeps its order, and repeated
            // exports produce the same ordering regardless of key declaration order.
            Array.Sort(sortedColumns);

            foreach (var columnName in sortedColumns)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    orderBy += ",";
                }

                orderBy = orderBy + "[" + columnName + "]";
            }

            return orderBy;
        }

        public DbContext Context { get; private set; }

        public List<string> IncludeColumns { get; private set; }

        public List<string> ExcludeColumns { get; private set; }

        public string LoadDataQuery { get; private set; }

        public bool SplittingData
        {
            get { return m_TableConfig.SplittingData; }
        }

        public string TableName
        {
            get { return m_TableConfig.TableName; }
        }

        /// <summary>
        /// Returns null when data is not split; otherwise the grouping alias if a retrieve query is
        /// set, else the configured group column.
        /// </summary>
        public string SplitDataColumnName
        {
            get
            {
                if (!SplittingData)
                {
                    return null;
                }

                // This tests only for null, whereas AppendGroupingColumn also requires a non-empty
                // query and group column before adding the alias.
                if (m_TableConfig.GroupValueRetrieveQuery != null)
                {
                    return m_GroupingColumnAlias;
                }
                return m_TableConfig.GroupColumn;
            }
        }

        /// <summary>
        /// Only drops references; the DbContext is not disposed here, so whoever created it still
        /// owns it.
        /// </summary>
        public void Dispose()
        {
            m_SelectColumnList = null;
            IncludeColumns = null;
            ExcludeColumns = null;
            LoadDataQuery = null;
            Context = null;
            m_TableConfig = null;
        }
    }

    internal static class StatementInterpolator
    {
        internal static string InterpolateStatementWithColumnNamesFromTable(string statement, string tableName)
        {
            // Some validation / common sense usage standards here, a touch long-winded for exception messages.
            if (string.IsNullOrWhiteSpace(statement))
            {
                throw new ArgumentNullException(nameof(statement),
                    @"Argument 'statement' cannot be null or empty, please check your component definition.");
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentNullException(nameof(tableName),
                    @"Argument 'tableName' cannot be null or empty, please check your component definition.");
            }

            // Matches either !name! with word characters, dots, colons or hyphens, or ![name]!
            // with any text free of square brackets.
            var regex = new System.Text.RegularExpressions.Regex(@"!(?<colName>[\w\.\:\-]*)!|!\[(?<colName>[^\]\[]*)\]!");            

            // Each token becomes [table].[name], e.g. "!Id!" on table Orders becomes
            // "[Orders].[Id]".
            return regex.Replace(statement, "[" + tableName + "].[${colName}]");
        }        
    }
}
