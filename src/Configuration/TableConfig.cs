/*
 * Builds a table's effective export settings by merging every matching include pattern into one
 * Pattern. It then reads grouping (data splitting) settings from the component's export options.
 * Callers read the merged flags and column lists through read-only properties. The where clause is
 * resolved against component settings on first read and cached.
 */
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.Utilities.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    public class TableConfig
    {
        private readonly string m_TableName;
        private Pattern m_EffectivePattern;
        private string m_WhereClause;

        public TableConfig(ProjectConfiguration configuration, string tableName, IEnumerable<Pattern> includePatterns, bool overrideSplit = false)
        {
            Require.Arg("configuration", configuration).NotNull();

            Configuration = configuration;
            m_TableName = tableName;

            // Patterns are applied shortest expression first, so a longer, more specific pattern
            // overrides scalar settings set by a shorter one. Patterns with the same expression
            // length apply in the order they are defined.
            foreach (Pattern pattern in includePatterns.OrderBy(includePattern => includePattern.Expression.Length))
                {
                // Each call overwrites the scalar settings and merges the column lists, so the
                // last (longest) pattern wins for flags and the where clause.
                UpdatePattern(pattern);
                }

            // Grouping stays unset unless export options exist, overrideSplit is false, and the
            // folder group lists this table by name, ignoring case.
            GroupColumn = null;

            if (Configuration.ComponentDefinition.ExportOptions != null)
                {
                ExportOptions exportOptions = Configuration.ComponentDefinition.ExportOptions;
                TableIdentifier tableIdentifier = exportOptions.FolderGroup.TableIdentifiers.FirstOrDefault(x => x.Name.Equals(tableName, System.StringComparison.InvariantCultureIgnoreCase));

                if (!overrideSplit && tableIdentifier != null)
                    {
                    GroupName = exportOptions.FolderGroup.Name;
                    GroupColumn = exportOptions.FolderGroup.ColumnName;
                    GroupValueRetrieveQuery = tableIdentifier.SplitValueRetrievalSql;
                    }
                }
        }

        private ProjectConfiguration Configuration { get; set; }

        public Pattern EffectivePattern => m_EffectivePattern;

        /// <summary>
        /// Merges one pattern into the effective pattern and creates that pattern on the first
        /// call. Scalar values are replaced, while column lists build up across calls.
        /// </summary>
        private void UpdatePattern(Pattern newPattern)
        {
            if (m_EffectivePattern == null)
                {
                m_EffectivePattern = new Pattern();
                }

            m_EffectivePattern.Include = newPattern.Include;
            m_EffectivePattern.WhereClause = newPattern.WhereClause;
            m_EffectivePattern.OrderByClause = newPattern.OrderByClause;
            m_EffectivePattern.Trim = newPattern.Trim;
            m_EffectivePattern.InstallOnly = newPattern.InstallOnly;

            // Install-only columns from each pattern are appended to the list gathered so far,
            // with no check for duplicates.
            if (newPattern.InstallOnlyColumns != null)
                {
                foreach (string column in newPattern.InstallOnlyColumns)
                    {
                    m_EffectivePattern.InstallOnlyColumns.Add(column);
                    }
                }

            // A null or empty include list leaves the current includes and exclusions untouched.
            // If either side reports IncludeAll, the new list replaces the current one; otherwise
            // the lists are joined, e.g. {A} then {B, A} gives {A, B}.
            if (newPattern.IncludeColumns != null && newPattern.IncludeColumns.Count > 0)
                {
                if (m_EffectivePattern.IncludeAll)
                    {
                    m_EffectivePattern.IncludeColumns = newPattern.IncludeColumns;
                    }
                else if (newPattern.IncludeAll)
                    {
                    m_EffectivePattern.IncludeColumns = newPattern.IncludeColumns;
                    }
                else
                    {
                    foreach (string includeColumn in newPattern.IncludeColumns)
                        {
                        if (!m_EffectivePattern.IncludeColumns.Contains(includeColumn))
                            {
                            m_EffectivePattern.IncludeColumns.Add(includeColumn);
                            }
                        }
                    }

                // A column that is explicitly included is removed from the exclusions gathered so
                // far. Exclusions that this same pattern adds below still apply.
                if (!m_EffectivePattern.IncludeAll)
                    {
                    foreach (string column in m_EffectivePattern.IncludeColumns)
                        {
                        m_EffectivePattern.ExcludeColumns.Remove(column);
                        }
                    }
                }

            // Exclusions from every pattern are joined into one list, and a column already in the
            // list is not added again.
            foreach (string column in newPattern.ExcludeColumns)
                {
                if (!m_EffectivePattern.ExcludeColumns.Contains(column))
                    {
                    m_EffectivePattern.ExcludeColumns.Add(column);
                    }
                }
        }

        public string TableName => m_TableName;

        /// <summary>
        /// An included table is scripted whole when its patterns define no where clause.
        /// </summary>
        public bool ShouldScript => m_EffectivePattern.Include;

        public bool Trim => m_EffectivePattern.Trim;

        public bool InstallOnly => m_EffectivePattern.InstallOnly;

        public List<string> InstallOnlyColumns => m_EffectivePattern.InstallOnlyColumns;

        public string WhereClause
        {
            get
            {
                // Null marks a clause that is not computed yet. A blank clause is cached as it is,
                // but a null clause from the pattern is fetched again on each read.
                if (m_WhereClause == null)
                    {
                    m_WhereClause = GetWhereClause();
                    if (!string.IsNullOrWhiteSpace(m_WhereClause))
                        {
                        // The clause goes through ResolveSqlScript once, with the component
                        // settings and connection resolver; later reads return the cached result.
                        m_WhereClause = ProjectConfigQueries.ResolveSqlScript(m_WhereClause, Configuration.ComponentDefinition.Settings, Configuration.ConnectionResolver);
                        }
                    }
                return m_WhereClause;
            }
        }

        private string GetWhereClause() => m_EffectivePattern.WhereClause;

        public string GroupName { get; private set; }

        public string GroupColumn { get; private set; }

        public string GroupValueRetrieveQuery { get; private set; }

        /// <summary>
        /// True only when the constructor set grouping up with a column name that is not blank.
        /// </summary>
        public bool SplittingData => !string.IsNullOrWhiteSpace(GroupColumn);
    }
}
