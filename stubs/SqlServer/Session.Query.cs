// Stand-in for SQL Server: SELECT over one table, view or synonym (or none) or over tables joined
// with aliases, with GROUP BY and aggregates, and the scalar and boolean expressions of T-SQL that
// the library and its scripts use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace BrareRio.StandIns.SqlServer
{
    /// <summary>The row an expression is evaluated against, and the rows around it in outer queries.</summary>
    internal sealed class Scope
    {
        /// <summary>
        /// Evaluates one SELECT in memory. Rows come from the FROM clause: a table, a view re-run
        /// from its stored text, a synonym's target, joins, or one empty row. Each row is wrapped
        /// in a Scope that chains to the outer query so correlated names resolve. Rows are then
        /// filtered by Test, grouped when GROUP BY or aggregates appear, ordered, cut by TOP and
        /// projected through Eval. Syntax the stub does not handle raises error 40000.
        /// </summary>
        public Scope(Rowset rowset, object[] row, Scope outer, List<object[]> group = null)
        {
            Rowset = rowset;
            Row = row;
            Outer = outer;
            Group = group;
        }

        public Rowset Rowset { get; }

        public object[] Row { get; }

        public Scope Outer { get; }

        /// <summary>In a grouped query, the rows of this row's group, which aggregates run over.</summary>
        public List<object[]> Group { get; }

        /// <summary>A qualified name is looked up in the columns of the table or alias that it names.</summary>
        public static int IndexOf(Rowset rowset, string name, string qualifier)
        {
            for (int i = 0; i < rowset.Names.Count; i++)
            {
                string table = rowset.QualifierOf(i);
                if (Names.Same(rowset.Names[i], name) && (qualifier == null || table == null || Names.Same(qualifier, table))) return i;
            }
            return -1;
        }

        public bool TryGet(string name, string qualifier, out object value, out string type)
        {
            int index = IndexOf(Rowset, name, qualifier);
            if (index >= 0)
            {
                value = Row[index];
                type = Rowset.Types[index];
                return true;
            }
            if (Outer != null) return Outer.TryGet(name, qualifier, out value, out type);
            value = null;
            type = null;
            return false;
        }
    }

    internal sealed partial class Session
    {
        private Rowset Select(QueryExpression query, Scope outer)
        {
            if (query is QueryParenthesisExpression parenthesis) return Select(parenthesis.QueryExpression, outer);
            if (!(query is QuerySpecification specification))
                throw SqlErrors.Create(40000, "Only a plain SELECT is carried out here.");

            Rowset source = specification.FromClause == null ? OneEmptyRow()
                : specification.FromClause.TableReferences.Count == 1 ? Relation(specification.FromClause.TableReferences[0], outer)
                : throw SqlErrors.Create(40000, "Only a SELECT from one table or from joined tables is carried out here.");

            List<Scope> rows = source.Rows
                .Select(row => new Scope(source, row, outer))
                .Where(scope => specification.WhereClause == null || Test(specification.WhereClause.SearchCondition, scope) == true)
                .ToList();
            // SQL Server applies HAVING, DISTINCT and OFFSET/FETCH to the result. This stub reads
            // none of them, so groups are not filtered and duplicate rows stay.
            if (specification.GroupByClause != null || specification.SelectElements.Any(ContainsAggregate))
                rows = Groups(specification.GroupByClause, source, rows, outer);

            if (query.OrderByClause != null)
            {
                IOrderedEnumerable<Scope> ordered = null;
                foreach (ExpressionWithSortOrder element in query.OrderByClause.OrderByElements)
                {
                    // The sort key is evaluated against the source row. So ORDER BY 1 sorts by the
                    // constant 1, where SQL Server sorts by the first output column. ORDER BY a
                    // select-list alias fails unless the source has a column of that name.
                    Func<Scope, object> key = scope => Eval(element.Expression, scope);
                    bool descending = element.SortOrder == SortOrder.Descending;
                    ordered = ordered == null
                        ? (descending ? rows.OrderByDescending(key, ValueComparer.Instance) : rows.OrderBy(key, ValueComparer.Instance))
                        : (descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance));
                }
                rows = ordered.ToList();
            }

            if (specification.TopRowFilter != null)
                rows = rows.Take(Convert.ToInt32(Eval(specification.TopRowFilter.Expression, outer))).ToList();

            var result = new Rowset();
            var projections = new List<Func<Scope, object>>();
            foreach (SelectElement element in specification.SelectElements)
            {
                switch (element)
                {
                    case SelectStarExpression star:
                        string table = star.Qualifier?.Identifiers.Last().Value;
                        for (int i = 0; i < source.Names.Count; i++)
                        {
                            if (table != null && !Names.Same(table, source.QualifierOf(i))) continue;
                            int index = i;
                            result.Names.Add(source.Names[i]);
                            result.Types.Add(source.Types[i]);
                            projections.Add(scope => scope.Row[index]);
                        }
                        break;
                    case SelectScalarExpression scalar:
                        string name = scalar.ColumnName?.Value;
                        if (scalar.Expression is ColumnReferenceExpression column) name = name ?? NameOf(column);
                        result.Names.Add(name ?? "");
                        result.Types.Add(DeclaredType(scalar.Expression, source));
                        projections.Add(scope => Eval(scalar.Expression, scope));
                        break;
                    default:
                        throw SqlErrors.Create(40000, "This select element is not carried out here.");
                }
            }

            foreach (Scope scope in rows)
                result.Rows.Add(projections.Select(p => p(scope)).ToArray());
            for (int i = 0; i < result.Types.Count; i++)
            {
                if (result.Types[i] != null) continue;
                object sample = result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                result.Types[i] = sample == null ? "int" : SqlValues.SqlTypeOf(sample.GetType());
            }
            return result;
        }

        private static Rowset OneEmptyRow()
        {
            return new Rowset { Rows = new List<object[]> { new object[0] } };
        }

        private static readonly string[] AggregateNames = { "COUNT", "SUM", "MIN", "MAX", "AVG" };

        private static bool IsAggregate(FunctionCall call)
        {
            return call.CallTarget == null && AggregateNames.Any(name => Names.Same(name, call.FunctionName.Value));
        }

        /// <summary>Whether a select item holds an aggregate of this query (not of a subquery within it).</summary>
        private static bool ContainsAggregate(SelectElement element)
        {
            var finder = new AggregateFinder();
            element.Accept(finder);
            return finder.Found;
        }

        private sealed class AggregateFinder : TSqlFragmentVisitor
        {
            public bool Found { get; private set; }

            public override void ExplicitVisit(FunctionCall node)
            {
                if (IsAggregate(node)) Found = true;
                else base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(ScalarSubquery node)
            {
            }
        }

        /// <summary>
        /// One scope a group, standing on the group's first row with the group's rows beside it; without
        /// GROUP BY the whole set is one group, even when it is empty.
        /// </summary>
        private List<Scope> Groups(GroupByClause groupBy, Rowset source, List<Scope> rows, Scope outer)
        {
            var groups = new List<(object[] key, List<object[]> rows)>();
            if (groupBy == null) groups.Add((new object[0], new List<object[]>()));
            foreach (Scope scope in rows)
            {
                object[] key = groupBy == null ? new object[0] : groupBy.GroupingSpecifications
                    .Select(specification => specification is ExpressionGroupingSpecification expression ? Eval(expression.Expression, scope)
                        : throw SqlErrors.Create(40000, "Only GROUP BY expressions are carried out here."))
                    .ToArray();
                int index = groups.FindIndex(g => g.key.Zip(key, SameKeyValue).All(same => same));
                if (index < 0) groups.Add((key, new List<object[]>()));
                groups[index < 0 ? groups.Count - 1 : index].rows.Add(scope.Row);
            }
            return groups.Select(g => new Scope(source, g.rows.FirstOrDefault() ?? new object[source.Names.Count], outer, g.rows)).ToList();
        }

        private object Aggregate(string name, FunctionCall function, Scope scope)
        {
            if (scope?.Group == null)
                throw SqlErrors.Create(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list.");
            if (function.Parameters.Count == 1 && function.Parameters[0] is ColumnReferenceExpression all && all.ColumnType == ColumnType.Wildcard)
                return scope.Group.Count;
            // COUNT(DISTINCT x) and the other DISTINCT aggregates use every non-null value here.
            // SQL Server drops duplicates first.
            List<object> values = scope.Group.Select(row => Eval(function.Parameters[0], new Scope(scope.Rowset, row, scope.Outer)))
                .Where(value => value != null).ToList();
            switch (name)
            {
                case "COUNT": return values.Count;
                case "MIN": return values.OrderBy(value => value, ValueComparer.Instance).FirstOrDefault();
                case "MAX": return values.OrderByDescending(value => value, ValueComparer.Instance).FirstOrDefault();
            }
            if (values.Count == 0) return null;
            object sum = values.Aggregate((total, value) => SqlValues.Arithmetic('+', total, value));
            return name == "SUM" ? sum : SqlValues.Arithmetic('/', sum, values.Count);
        }

        /// <summary>The SQL type of a select item that names a column, or counts or aggregates one; null for others.</summary>
        private static string DeclaredType(ScalarExpression expression, Rowset source)
        {
            if (expression is FunctionCall call && IsAggregate(call))
                return Names.Same(call.FunctionName.Value, "COUNT") ? "int" : DeclaredType(call.Parameters[0], source);
            if (!(expression is ColumnReferenceExpression column) || column.ColumnType == ColumnType.Wildcard) return null;
            int index = Scope.IndexOf(source, NameOf(column), QualifierOf(column));
            return index < 0 ? null : source.Types[index];
        }

        private static string QualifierOf(ColumnReferenceExpression column)
        {
            IList<Identifier> parts = column.MultiPartIdentifier.Identifiers;
            return parts.Count > 1 ? parts[parts.Count - 2].Value : null;
        }

        private Rowset Relation(TableReference reference, Scope outer)
        {
            switch (reference)
            {
                case JoinParenthesisTableReference parenthesis:
                    return Relation(parenthesis.Join, outer);
                case QualifiedJoin join when join.QualifiedJoinType == QualifiedJoinType.Inner || join.QualifiedJoinType == QualifiedJoinType.LeftOuter:
                    return Join(Relation(join.FirstTableReference, outer), Relation(join.SecondTableReference, outer), join.SearchCondition,
                        join.QualifiedJoinType == QualifiedJoinType.LeftOuter, outer);
                case UnqualifiedJoin cross when cross.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                    return Join(Relation(cross.FirstTableReference, outer), Relation(cross.SecondTableReference, outer), null, false, outer);
            }
            if (!(reference is NamedTableReference named))
                throw SqlErrors.Create(40000, "Only a named table, view or synonym, or an INNER, LEFT or CROSS JOIN of them, can be selected from here.");
            string schema = named.SchemaObject.SchemaIdentifier?.Value;
            string name = NameOf(named.SchemaObject);
            if (Names.Same(schema, "sys") && Names.Same(name, "tables"))
            {
                // SQL Server's sys.tables has many more columns, such as object_id and schema_id.
                // This one has only name and is_ms_shipped, which is false for each table.
                var tables = new Rowset();
                tables.Names.AddRange(new[] { "name", "is_ms_shipped" });
                tables.Types.AddRange(new[] { "nvarchar", "bit" });
                tables.Rows = (m_Database?.Tables ?? new List<TableModel>()).Select(t => new object[] { t.Name, false }).ToList();
                return tables;
            }
            Rowset relation = Relation(name);
            relation.Name = named.Alias?.Value ?? name;
            return relation;
        }

        private Rowset Relation(string name)
        {
            TableModel table = Db.FindTable(name);
            if (table != null) return TableRowset(table);
            ModuleModel module = Db.FindModule(name);
            if (module?.Kind == ModuleKinds.View)
            {
                var view = (ViewStatementBody)ParseSingle(module.Definition, out string text);
                string outerText = m_Text;
                m_Text = text;
                try
                {
                    Rowset rows = Select(view.SelectStatement.QueryExpression, null);
                    for (int i = 0; i < view.Columns.Count && i < rows.Names.Count; i++) rows.Names[i] = view.Columns[i].Value;
                    return rows;
                }
                finally
                {
                    m_Text = outerText;
                }
            }
            if (module?.Kind == ModuleKinds.Synonym)
            {
                var synonym = (CreateSynonymStatement)ParseSingle(module.Definition, out _);
                return Relation(NameOf(synonym.ForName));
            }
            throw SqlErrors.Create(208, $"Invalid object name '{name}'.");
        }

        /// <summary>
        /// Each left row with each right row that meets the condition; a LEFT JOIN keeps a left row
        /// that meets none, with NULLs on the right.
        /// </summary>
        private Rowset Join(Rowset left, Rowset right, BooleanExpression condition, bool keepLeft, Scope outer)
        {
            var joined = new Rowset();
            foreach (Rowset side in new[] { left, right })
            {
                for (int i = 0; i < side.Names.Count; i++) joined.Qualifiers.Add(side.QualifierOf(i));
                joined.Names.AddRange(side.Names);
                joined.Types.AddRange(side.Types);
            }
            foreach (object[] first in left.Rows)
            {
                bool matched = false;
                foreach (object[] second in right.Rows)
                {
                    object[] row = first.Concat(second).ToArray();
                    if (condition != null && Test(condition, new Scope(joined, row, outer)) != true) continue;
                    joined.Rows.Add(row);
                    matched = true;
                }
                if (!matched && keepLeft) joined.Rows.Add(first.Concat(new object[right.Names.Count]).ToArray());
            }
            return joined;
        }

        private object Eval(ScalarExpression expression, Scope scope)
        {
            switch (expression)
            {
                case NullLiteral _:
                    return null;
                case IntegerLiteral integer:
                    // SQL Server types an integer constant beyond the int range as decimal. This
                    // stub gives long.
                    return int.TryParse(integer.Value, out int small) ? small : (object)long.Parse(integer.Value, CultureInfo.InvariantCulture);
                case NumericLiteral numeric:
                    return decimal.Parse(numeric.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                case RealLiteral real:
                    return double.Parse(real.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                case MoneyLiteral money:
                    return decimal.Parse(money.Value.TrimStart('$'), NumberStyles.Float, CultureInfo.InvariantCulture);
                case StringLiteral text:
                    return text.Value;
                case BinaryLiteral binary:
                    return Convert.FromHexString(binary.Value.Substring(2));
                case VariableReference variable:
                    if (m_Parameters.TryGetValue(variable.Name, out object parameter)) return parameter is DBNull ? null : parameter;
                    throw SqlErrors.Create(137, $"Must declare the scalar variable \"{variable.Name}\".");
                case ColumnReferenceExpression column:
                    if (scope != null && scope.TryGet(NameOf(column), QualifierOf(column), out object value, out _)) return value;
                    throw SqlErrors.Create(207, $"Invalid column name '{NameOf(column)}'.");
                case ParenthesisExpression parenthesis:
                    return Eval(parenthesis.Expression, scope);
                case UnaryExpression unary:
                    object operand = Eval(unary.Expression, scope);
                    switch (unary.UnaryExpressionType)
                    {
                        case UnaryExpressionType.Negative: return SqlValues.Arithmetic('-', 0, operand);
                        case UnaryExpressionType.BitwiseNot:
                            return operand is bool flag ? !flag : operand == null ? null : (object)~Convert.ToInt64(operand);
                        default: return operand;
                    }
                case BinaryExpression binaryExpression:
                    return Binary(binaryExpression, scope);
                case CoalesceExpression coalesce:
                    return coalesce.Expressions.Select(e => Eval(e, scope)).FirstOrDefault(v => v != null);
                case NullIfExpression nullIf:
                    object first = Eval(nullIf.FirstExpression, scope);
                    return SqlValues.Compare(first, Eval(nullIf.SecondExpression, scope)) == 0 ? null : first;
                case CastCall cast:
                    return SqlValues.Convert(Eval(cast.Parameter, scope), TypeNameOf(cast.DataType));
                case ConvertCall convert:
                    return SqlValues.Convert(Eval(convert.Parameter, scope), TypeNameOf(convert.DataType));
                case ScalarSubquery subquery:
                    Rowset rows = Select(subquery.QueryExpression, scope);
                    return rows.Rows.Count == 0 || rows.Rows[0].Length == 0 ? null : rows.Rows[0][0];
                case SearchedCaseExpression searched:
                    foreach (SearchedWhenClause when in searched.WhenClauses)
                        if (Test(when.WhenExpression, scope) == true) return Eval(when.ThenExpression, scope);
                    return searched.ElseExpression == null ? null : Eval(searched.ElseExpression, scope);
                case SimpleCaseExpression simple:
                    object input = Eval(simple.InputExpression, scope);
                    foreach (SimpleWhenClause when in simple.WhenClauses)
                        if (SqlValues.Compare(input, Eval(when.WhenExpression, scope)) == 0) return Eval(when.ThenExpression, scope);
                    return simple.ElseExpression == null ? null : Eval(simple.ElseExpression, scope);
                case ParameterlessCall call when call.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp:
                    return DateTime.Now;
                case FunctionCall function:
                    return CallFunction(function, scope);
                default:
                    throw SqlErrors.Create(40000, $"The expression '{Text(expression)}' is not carried out here.");
            }
        }

        private object Binary(BinaryExpression expression, Scope scope)
        {
            object left = Eval(expression.FirstExpression, scope);
            object right = Eval(expression.SecondExpression, scope);
            switch (expression.BinaryExpressionType)
            {
                case BinaryExpressionType.Add: return SqlValues.Arithmetic('+', left, right);
                case BinaryExpressionType.Subtract: return SqlValues.Arithmetic('-', left, right);
                case BinaryExpressionType.Multiply: return SqlValues.Arithmetic('*', left, right);
                case BinaryExpressionType.Divide: return SqlValues.Arithmetic('/', left, right);
                case BinaryExpressionType.Modulo: return SqlValues.Arithmetic('%', left, right);
            }
            if (left == null || right == null) return null;
            // SQL Server returns the operands' integer type for &, | and ^. This stub returns long
            // for all three.
            long a = Convert.ToInt64(SqlValues.ToDecimal(left)), b = Convert.ToInt64(SqlValues.ToDecimal(right));
            switch (expression.BinaryExpressionType)
            {
                case BinaryExpressionType.BitwiseAnd: return a & b;
                case BinaryExpressionType.BitwiseOr: return a | b;
                default: return a ^ b;
            }
        }

        private object CallFunction(FunctionCall function, Scope scope)
        {
            string name = function.FunctionName.Value.ToUpperInvariant();
            // Any call with a schema, such as dbo.f(), raises 4121 here even when that function
            // was created. SQL Server runs the user-defined function.
            if (function.CallTarget != null)
                throw SqlErrors.Create(4121, $"Cannot find either column \"dbo\" or the user-defined function or aggregate \"{Text(function)}\", or the name is ambiguous.");
            if (IsAggregate(function)) return Aggregate(name, function, scope);
            List<object> args = function.Parameters.Select(p => Eval(p, scope)).ToList();
            switch (name)
            {
                case "GETDATE": case "SYSDATETIME": return DateTime.Now;
                case "GETUTCDATE": return DateTime.UtcNow;
                case "NEWID": return Guid.NewGuid();
                case "DB_ID": return args.Count == 0 ? Server.DatabaseId(DatabaseName) : Server.DatabaseId(Convert.ToString(args[0]));
                // DB_NAME with an id argument still returns the current database name here. SQL
                // Server returns the name of the database with that id.
                case "DB_NAME": return DatabaseName;
                case "OBJECT_ID": return ObjectId(Convert.ToString(args[0]));
                case "ISNULL": return args[0] ?? args[1];
                case "RAND": return args.Count > 0 && args[0] != null ? new Random(Convert.ToInt32(args[0])).NextDouble() : Random.Shared.NextDouble();
                // SQL Server's CHECKSUM is stable across runs. This one hashes display text with
                // string.GetHashCode, which .NET randomizes per process, so values change between
                // runs and differ from SQL Server's.
                case "CHECKSUM": return args.Aggregate(17, (hash, v) => unchecked(hash * 31 + (SqlValues.ToDisplay(v) ?? "").GetHashCode()));
                case "ROUND": return args[0] == null ? null : (object)Math.Round(SqlValues.ToDecimal(args[0]), Convert.ToInt32(args[1]), MidpointRounding.AwayFromZero);
                case "ABS": return args[0] == null ? null : (object)Math.Abs(SqlValues.ToDecimal(args[0]));
                case "CRYPT_GEN_RANDOM": return RandomNumberGenerator.GetBytes(Convert.ToInt32(args[0]));
                case "UPPER": return args[0] == null ? null : SqlValues.ToDisplay(args[0]).ToUpperInvariant();
                case "LOWER": return args[0] == null ? null : SqlValues.ToDisplay(args[0]).ToLowerInvariant();
                case "LEN": return args[0] == null ? null : (object)SqlValues.ToDisplay(args[0]).TrimEnd().Length;
                // LTRIM and RTRIM strip every whitespace character here. SQL Server, given no
                // extra arguments, strips only spaces.
                case "LTRIM": return args[0] == null ? null : SqlValues.ToDisplay(args[0]).TrimStart();
                case "RTRIM": return args[0] == null ? null : SqlValues.ToDisplay(args[0]).TrimEnd();
                default:
                    throw SqlErrors.Create(195, $"'{function.FunctionName.Value}' is not a recognized built-in function name.");
            }
        }

        /// <summary>OBJECT_ID: a number for a table, module or constraint of the current database, else NULL.</summary>
        private object ObjectId(string qualifiedName)
        {
            if (m_Database == null) return null;
            string name = qualifiedName.Split('.').Last().Trim().TrimStart('[').TrimEnd(']');
            if (!m_Database.ObjectExists(name)) return null;
            // The number comes from a hash of the last name part only, ignoring schema, database
            // and OBJECT_ID's type argument. .NET randomizes this case-insensitive string hash per
            // process, so ids change between runs, unlike SQL Server's catalog ids.
            return 1000 + Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(name) % 1000000);
        }

        private bool? Test(BooleanExpression expression, Scope scope)
        {
            switch (expression)
            {
                case BooleanParenthesisExpression parenthesis:
                    return Test(parenthesis.Expression, scope);
                case BooleanNotExpression not:
                    return !Test(not.Expression, scope);
                case BooleanBinaryExpression binary:
                    bool? left = Test(binary.FirstExpression, scope);
                    if (binary.BinaryExpressionType == BooleanBinaryExpressionType.And)
                        return left == false ? false : left & Test(binary.SecondExpression, scope);
                    return left == true ? true : left | Test(binary.SecondExpression, scope);
                case BooleanComparisonExpression comparison:
                    int? order = SqlValues.Compare(Eval(comparison.FirstExpression, scope), Eval(comparison.SecondExpression, scope));
                    if (order == null) return null;
                    switch (comparison.ComparisonType)
                    {
                        case BooleanComparisonType.Equals: return order == 0;
                        case BooleanComparisonType.GreaterThan: return order > 0;
                        case BooleanComparisonType.LessThan: return order < 0;
                        case BooleanComparisonType.GreaterThanOrEqualTo: return order >= 0;
                        case BooleanComparisonType.LessThanOrEqualTo: return order <= 0;
                        // The !< and !> operators also end up here and test inequality. SQL Server
                        // reads them as >= and <=.
                        default: return order != 0;
                    }
                case BooleanIsNullExpression isNull:
                    return (Eval(isNull.Expression, scope) == null) != isNull.IsNot;
                case ExistsPredicate exists:
                    return Select(exists.Subquery.QueryExpression, scope).Rows.Count > 0;
                case InPredicate inPredicate:
                    object value = Eval(inPredicate.Expression, scope);
                    IEnumerable<object> candidates = inPredicate.Subquery != null
                        ? Select(inPredicate.Subquery.QueryExpression, scope).Rows.Select(r => r[0])
                        : inPredicate.Values.Select(v => Eval(v, scope));
                    // When nothing matches and a NULL is among the candidates, SQL Server gives
                    // unknown, so NOT IN rejects the row. Here found is false, so NOT IN accepts
                    // it.
                    bool? found = value == null ? null : candidates.Any(c => SqlValues.Compare(value, c) == 0);
                    return inPredicate.NotDefined ? !found : found;
                case LikePredicate like:
                    object subject = Eval(like.FirstExpression, scope), pattern = Eval(like.SecondExpression, scope);
                    if (subject == null || pattern == null) return null;
                    // The ESCAPE clause is not read, so escaped % and _ still act as wildcards.
                    // SQL Server honors ESCAPE.
                    bool matches = Regex.IsMatch(SqlValues.ToDisplay(subject), LikeToRegex(SqlValues.ToDisplay(pattern)),
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return like.NotDefined ? !matches : matches;
                case BooleanTernaryExpression ternary:
                    object middle = Eval(ternary.FirstExpression, scope);
                    int? low = SqlValues.Compare(middle, Eval(ternary.SecondExpression, scope));
                    int? high = SqlValues.Compare(middle, Eval(ternary.ThirdExpression, scope));
                    bool? between = low == null || high == null ? null : low >= 0 && high <= 0;
                    return ternary.TernaryExpressionType == BooleanTernaryExpressionType.Between ? between : !between;
                default:
                    throw SqlErrors.Create(40000, $"The condition '{Text(expression)}' is not carried out here.");
            }
        }

        private static string LikeToRegex(string pattern)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') regex.Append(".*");
                else if (c == '_') regex.Append('.');
                else if (c == '[')
                {
                    int end = pattern.IndexOf(']', i);
                    if (end < 0) { regex.Append(@"\["); continue; }
                    string set = pattern.Substring(i + 1, end - i - 1);
                    regex.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
                    i = end;
                }
                else regex.Append(Regex.Escape(c.ToString()));
            }
            return regex.Append('$').ToString();
        }

        /// <summary>Orders values as ORDER BY does: NULL first, then by T-SQL comparison.</summary>
        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
                return SqlValues.Compare(x, y) ?? 0;
            }
        }
    }
}
