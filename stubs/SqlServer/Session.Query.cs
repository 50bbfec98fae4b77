// Stand-in for SQL Server: SELECT over one table, view or synonym (or none), and the scalar and
// boolean expressions of T-SQL that the library and its scripts use.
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
        public Scope(Rowset rowset, object[] row, Scope outer)
        {
            Rowset = rowset;
            Row = row;
            Outer = outer;
        }

        public Rowset Rowset { get; }

        public object[] Row { get; }

        public Scope Outer { get; }

        /// <summary>A qualified name is looked up in the rows of the table or alias that it names.</summary>
        public bool TryGet(string name, string qualifier, out object value, out string type)
        {
            bool named = qualifier == null || Rowset.Name == null || Names.Same(qualifier, Rowset.Name);
            int index = named ? Rowset.Names.FindIndex(n => Names.Same(n, name)) : -1;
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
                : specification.FromClause.TableReferences.Count == 1 ? Relation(specification.FromClause.TableReferences[0])
                : throw SqlErrors.Create(40000, "Only a SELECT from one table is carried out here.");

            List<object[]> rows = source.Rows
                .Where(row => specification.WhereClause == null || Test(specification.WhereClause.SearchCondition, new Scope(source, row, outer)) == true)
                .ToList();

            if (query.OrderByClause != null)
            {
                IOrderedEnumerable<object[]> ordered = null;
                foreach (ExpressionWithSortOrder element in query.OrderByClause.OrderByElements)
                {
                    Func<object[], object> key = row => Eval(element.Expression, new Scope(source, row, outer));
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
            bool aggregate = specification.SelectElements.OfType<SelectScalarExpression>()
                .Any(e => e.Expression is FunctionCall call && Names.Same(call.FunctionName.Value, "COUNT"));
            if (aggregate)
            {
                foreach (SelectScalarExpression element in specification.SelectElements.Cast<SelectScalarExpression>())
                {
                    result.Names.Add(element.ColumnName?.Value ?? "");
                    result.Types.Add("int");
                }
                result.Rows.Add(specification.SelectElements.Select(_ => (object)rows.Count).ToArray());
                return result;
            }

            var projections = new List<Func<Scope, object>>();
            foreach (SelectElement element in specification.SelectElements)
            {
                switch (element)
                {
                    case SelectStarExpression _:
                        for (int i = 0; i < source.Names.Count; i++)
                        {
                            int index = i;
                            result.Names.Add(source.Names[i]);
                            result.Types.Add(source.Types[i]);
                            projections.Add(scope => scope.Row[index]);
                        }
                        break;
                    case SelectScalarExpression scalar:
                        string type = null;
                        string name = scalar.ColumnName?.Value;
                        if (scalar.Expression is ColumnReferenceExpression column)
                        {
                            name = name ?? NameOf(column);
                            int index = source.Names.FindIndex(n => Names.Same(n, NameOf(column)));
                            if (index >= 0) type = source.Types[index];
                        }
                        result.Names.Add(name ?? "");
                        result.Types.Add(type);
                        projections.Add(scope => Eval(scalar.Expression, scope));
                        break;
                    default:
                        throw SqlErrors.Create(40000, "This select element is not carried out here.");
                }
            }

            foreach (object[] row in rows)
            {
                var scope = new Scope(source, row, outer);
                result.Rows.Add(projections.Select(p => p(scope)).ToArray());
            }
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

        private Rowset Relation(TableReference reference)
        {
            if (!(reference is NamedTableReference named))
                throw SqlErrors.Create(40000, "Only a named table, view or synonym can be selected from here.");
            string schema = named.SchemaObject.SchemaIdentifier?.Value;
            string name = NameOf(named.SchemaObject);
            if (Names.Same(schema, "sys") && Names.Same(name, "tables"))
            {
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

        private object Eval(ScalarExpression expression, Scope scope)
        {
            switch (expression)
            {
                case NullLiteral _:
                    return null;
                case IntegerLiteral integer:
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
                    IList<Identifier> parts = column.MultiPartIdentifier.Identifiers;
                    string qualifier = parts.Count > 1 ? parts[parts.Count - 2].Value : null;
                    if (scope != null && scope.TryGet(NameOf(column), qualifier, out object value, out _)) return value;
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
            if (function.CallTarget != null)
                throw SqlErrors.Create(4121, $"Cannot find either column \"dbo\" or the user-defined function or aggregate \"{Text(function)}\", or the name is ambiguous.");
            List<object> args = function.Parameters.Select(p => Eval(p, scope)).ToList();
            switch (name)
            {
                case "GETDATE": case "SYSDATETIME": return DateTime.Now;
                case "GETUTCDATE": return DateTime.UtcNow;
                case "NEWID": return Guid.NewGuid();
                case "DB_ID": return args.Count == 0 ? Server.DatabaseId(DatabaseName) : Server.DatabaseId(Convert.ToString(args[0]));
                case "DB_NAME": return DatabaseName;
                case "OBJECT_ID": return ObjectId(Convert.ToString(args[0]));
                case "ISNULL": return args[0] ?? args[1];
                case "RAND": return args.Count > 0 && args[0] != null ? new Random(Convert.ToInt32(args[0])).NextDouble() : Random.Shared.NextDouble();
                case "CHECKSUM": return args.Aggregate(17, (hash, v) => unchecked(hash * 31 + (SqlValues.ToDisplay(v) ?? "").GetHashCode()));
                case "ROUND": return args[0] == null ? null : (object)Math.Round(SqlValues.ToDecimal(args[0]), Convert.ToInt32(args[1]), MidpointRounding.AwayFromZero);
                case "ABS": return args[0] == null ? null : (object)Math.Abs(SqlValues.ToDecimal(args[0]));
                case "CRYPT_GEN_RANDOM": return RandomNumberGenerator.GetBytes(Convert.ToInt32(args[0]));
                case "UPPER": return args[0] == null ? null : SqlValues.ToDisplay(args[0]).ToUpperInvariant();
                case "LOWER": return args[0] == null ? null : SqlValues.ToDisplay(args[0]).ToLowerInvariant();
                case "LEN": return args[0] == null ? null : (object)SqlValues.ToDisplay(args[0]).TrimEnd().Length;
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
                    bool? found = value == null ? null : candidates.Any(c => SqlValues.Compare(value, c) == 0);
                    return inPredicate.NotDefined ? !found : found;
                case LikePredicate like:
                    object subject = Eval(like.FirstExpression, scope), pattern = Eval(like.SecondExpression, scope);
                    if (subject == null || pattern == null) return null;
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
