/*
 * Expands placeholders in SQL text. These are #Connection...# tokens from a connection resolver,
 * @Name@ references from the settings' queries, and #Name# tokens from the settings' variables.
 * PrepareSettingsQueries expands references between queries first and stores the result in each
 * query's ActiveDefinition. ResolveSqlScript then inserts those bodies into a script.
 * SubstituteDatabaseNames is separate and replaces the target and system database name tokens
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.Utilities.Contracts;
using BrareRio.Utilities.Exceptions;
using BrareRio.Utilities.Text;
using BrareRio.Utilities.Text.DynamicSubstitution;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    public static class ProjectConfigQueries
    {
        private const string ConnectionServerVariableName = "Connection.Server";
        private const string ConnectionDatabaseVariableName = "Connection.Database";
        private const string ConnectionUserIDVariableName = "Connection.UserID";
        private const string ConnectionPasswordVariableName = "Connection.Password";
        /// <summary>
        /// The #DataSourceName# part is filled with each data source name found in a script, giving
        /// keys such as Connection.Sales.Database.
        /// </summary>
        private const string RequestedConnectionDatabaseVariableName = "Connection.#DataSourceName#.Database";

        public static void PrepareSettingsQueries(Settings settings)
        {
            foreach (Query query in settings.Queries)
            {
                // Queries are expanded one at a time in list order, each against the whole list.
                SubstituteQueryExpressions(query, settings.Queries);
            }
        }

        /// <summary>
        /// Text substitution for '#variables', '@queries' and '#connections'
        /// </summary>
        internal static string ResolveSqlScript(string script, Settings settings, ConnectionResolver resolver)
        {
            // Connections come first, then queries, then variables, so connection and variable
            // tokens inside an inserted query body are still replaced.
            script = SubstituteConnectionExpressions(script, resolver);
            script = SubstituteQueryExpressions(script, settings.Queries);
            script = SubstituteVariableExpressions(script, settings.Variables);
            return script;
        }

        public static string SubstituteDatabaseNames(string script, ConnectionString connection, ConnectionString systemConnection)
        {
            script = script.ReplaceNoCase(ConstantValues.TargetDbNameToken, connection.Database);
            script = script.ReplaceNoCase(ConstantValues.TargetSystemDbNameToken, systemConnection.Database);
            return script;
        }

        private static string SubstituteVariableExpressions(string script, IEnumerable<Variable> variables)
        {
            foreach (Variable variable in variables)
            {
                string expression = ToVariableExpression(variable);
                // Contains and Replace here are ordinal and case-sensitive, unlike the
                // case-insensitive replacement in SubstituteDatabaseNames.
                if (script.Contains(expression))
                    script = script.Replace(expression, variable.Value);
            }
            return script;
        }

        private static void SubstituteQueryExpressions(Query query, IList<Query> queries)
        {
            string sql = query.GetActiveDefinition();

            // Each pass replaces every reference once, and references inside inserted bodies need
            // further passes. The counter throws on the eleventh pass, so a chain needing more
            // than ten passes, such as a query that references itself, fails.
            int recursions = 0;
            while (ContainsQueryVariable(sql, queries))
            {
                sql = SubstituteQueryExpressions(sql, queries);
                recursions++;
                if (recursions > 10)
                    throw NewTooMuchRecursionException(query);
            }

            query.ActiveDefinition = sql;
        }

        private static string SubstituteQueryExpressions(string script, IEnumerable<Query> queries)
        {
            foreach (Query query in queries)
            {
                script = SubstituteQueryExpression(script, query);
            }

            return script;
        }

        private static string SubstituteQueryExpression(string script, Query query)
        {
            string expression = ToQueryExpression(query);
            if (!script.Contains(expression))
                return script;

            // The referenced body is inserted as is; any references it holds are handled by the
            // caller's next pass.
            string sql = query.GetActiveDefinition();
            script = script.Replace(expression, sql);
            return script;
        }

        private static bool ContainsQueryVariable(string script, IEnumerable<Query> queries)
        {
            foreach (Query query in queries)
            {
                string expression = ToQueryExpression(query);
                if (script.Contains(expression))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves connection variables. For example, #Connection.Server#
        /// </summary>
        private static string SubstituteConnectionExpressions(string script, ConnectionResolver resolver)
        {
            IDictionary<string, string> variables = GetConnectionVariables(script, resolver);

            foreach (string variableName in variables.Keys)
            {
                string variable = ToVariableExpression(variableName);
                string value = variables[variableName];
                // Replacement is ordinal, so a token is replaced only where it is written with
                // exactly the spelling used as the key.
                script = script.Replace(variable, value);
            }

            return script;
        }

        private static IDictionary<string, string> GetConnectionVariables(string script, ConnectionResolver resolver)
        {
            // The four default-connection variables are always offered, whether or not the script
            // uses them.
            ConnectionString defaultConnection = resolver.DefaultConnection;
            var variables = new Dictionary<string, string>
                            {
                                {ConnectionServerVariableName, defaultConnection.Server},
                                {ConnectionDatabaseVariableName, defaultConnection.Database},
                                {ConnectionUserIDVariableName, defaultConnection.UserID},
                                {ConnectionPasswordVariableName, defaultConnection.Password}
                            };

            AppendDatabaseNameVariables(script, resolver, ref variables);

            return variables;
        }

        private static IEnumerable<string> GetDataSourcesNamesToResolve(string script)
        {
            // Captures the text between Connection. and .Database; for example,
            // #Connection.Sales.Database# yields Sales. Duplicates are dropped ignoring case, and
            // the first spelling is kept.
            MatchCollection dataSourceNames = Regex.Matches(script, @"#Connection\.([^#]+)\.Database#", RegexOptions.IgnoreCase);
            var names = new List<string>();
            foreach (Match dataSourceName in dataSourceNames)
            {
                string name = dataSourceName.Groups[1].Value;
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
            }
            return names;
        }

        private static void AppendDatabaseNameVariables(string script, ConnectionResolver resolver, ref Dictionary<string, string> variables)
        {
            IEnumerable<string> dataSourceNames = GetDataSourcesNamesToResolve(script);
            foreach (string dataSource in dataSourceNames)
            {
                ConnectionString connection;
                // Names the resolver does not know are skipped, so their tokens stay in the script
                // unchanged.
                if (resolver.TryGetDatabaseConnector(dataSource, out connection))
                {
                    string value = connection.Database;
                    // Builds the key from the requested-database pattern and this data source
                    // name; SubstituteConnectionExpressions later wraps the key in # signs.
                    string variable = Resolve
                        .Within(RequestedConnectionDatabaseVariableName)
                        .Value("DataSourceName", dataSource);

                    // Add throws on a duplicate key. The names were already deduplicated ignoring
                    // case before reaching here.
                    variables.Add(variable, value);
                }
            }
        }

        private static string ToVariableExpression(Variable variable)
        {
            return ToVariableExpression(variable.Name);
        }

        private static string ToVariableExpression(string name)
        {
            // Variables and connection values use #Name# tokens, while query references use
            // @Name@.
            return "#" + name + "#";
        }

        private static string ToQueryExpression(Query query)
        {
            return "@" + query.Name + "@";
        }

        private static InvalidOperationException NewTooMuchRecursionException(Query query)
        {
            // The query name goes into the exception, so the failing query can be found.
            return Throwable.For("Unable to resolve query. Too much recursion.")
                            .Add("Name", query.Name)
                            .AsInvalidOperationException();
        }
    }
}
