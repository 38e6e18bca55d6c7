/*
 * Translates a Func<T, bool> lambda into a textual query condition by walking its expression tree.
 * Members read straight off the lambda's parameter become field names from FieldMap<T>. Any other
 * subtree, such as a captured variable or a method call, is evaluated during translation and
 * rendered as a literal by the Quote overloads. VisitBinary joins child results with the condition
 * syntax's operators, uses OperatorPrecedence values to decide on parentheses, and turns
 * comparisons against null into the ~ and !~ operators. Each ConditionNode carries text plus
 * precedence for its parent, a null result stands for a null value, and unsupported operators,
 * members or types throw Exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Linq;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    internal class ExpressionToBraveTiaCondition<T> : ExpressionTranslator<ConditionNode?>
    {
        /// <summary>
        /// Compared by reference in VisitMethodCall, so only the instance Contains(string) overload
        /// becomes the &lt;&lt; operator; other overloads are evaluated as constants.
        /// </summary>
        private static readonly MethodInfo _stringContains = typeof(string).GetMethod("Contains", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);

        /// <summary>
        /// Set at the start of each ConvertExpression call and read by VisitMember to tell field
        /// reads from captured values, so one instance can serve only one conversion at a time.
        /// </summary>
        private ParameterExpression _parameter;

        /// <summary>
        /// Entry point; calling Visit directly would leave _parameter unset or stale, and no member
        /// would be recognised as a field.
        /// </summary>
        public ConditionNode? ConvertExpression(Expression<Func<T, bool>> exp)
        {
            _parameter = exp.Parameters[0];
            return Visit(exp.Body);
        }

        #region Binary

        /// <summary>
        /// Maps the node type to a condition operator, then visits both sides and joins them; Add
        /// is evaluated as a whole, and an unmapped node type throws.
        /// </summary>
        protected override ConditionNode? VisitBinary(BinaryExpression node)
        {
            string op = null;
            OperatorPrecedence newPrecedence = OperatorPrecedence.Comparison;

            switch (node.NodeType)
            {
                case ExpressionType.Equal:
                    op = "=";
                    break;
                case ExpressionType.LessThan:
                    op = "<";
                    break;
                case ExpressionType.GreaterThan:
                    op = ">";
                    break;
                case ExpressionType.LessThanOrEqual:
                    op = "<=";
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    op = ">=";
                    break;
                case ExpressionType.NotEqual:
                    op = "!=";
                    break;
                case ExpressionType.AndAlso:
                    // Conjunction is written as a comma in this condition syntax and gets the And
                    // precedence rather than Comparison.
                    op = ",";
                    newPrecedence = OperatorPrecedence.And;
                    break;
                case ExpressionType.OrElse:
                    op = "||";
                    newPrecedence = OperatorPrecedence.Or;
                    break;
                case ExpressionType.Coalesce:
                    op = "??";
                    break;
                case ExpressionType.Add:
                    // A sum is not emitted as an operator: the whole addition is computed now and
                    // emitted as one literal, so a captured n + 1 with n = 4 becomes 5.
                    return new ConditionNode(ComputeRuntimeConstant(node), OperatorPrecedence.Leaf);
            }

            if (op == "??")
            {
                // Lets x.Flag ?? false, the usual test of a nullable bool, translate to the left
                // side alone; any other coalesce goes on and is emitted with ??.
                if (node.Right is ConstantExpression rightConstant && rightConstant.Value != null && rightConstant.Value.Equals(false))
                    return Visit(node.Left);
            }

            // Reached by node types absent from the switch, for example Multiply or Subtract.
            if (op == null)
                throw new Exception("Unable to convert operator " + node.NodeType + " to a query condition in expression: " + node);

            // Handle comparison operators in the form of  “expression -operator- null”, converting them into
            // comparisons using the "not set '~'" or "not empty '!~' " operator (which roughly translates to "IS NULL" 
            // and "IS NOT NULL" in SQL.)
            ConditionNode? leftNode = Visit(node.Left);
            // A null result from either side means that side evaluated to null, which selects the
            // IS NULL style branch below.
            ConditionNode? rightNode = Visit(node.Right);

            if (leftNode.HasValue && rightNode.HasValue)
            {
                ConditionNode tempLeft = leftNode.Value;
                ConditionNode tempRight = rightNode.Value;

                var left = tempLeft.Value;
                var right = tempRight.Value;

                // A child whose precedence value is greater than the new operator's is wrapped in
                // parentheses; equal precedence is not, so a chain of three conjunctions stays
                // flat as a,b,c.
                if (tempLeft.Type > newPrecedence)
                    left = "(" + left + ")";
                if (tempRight.Type > newPrecedence)
                    right = "(" + right + ")";

                // If the map yields A and B, x.A == 1 && x.B > 2 gives A=1 and B>2, joined as
                // A=1,B>2 with And precedence.
                return new ConditionNode(left + op + right, newPrecedence);
            }
            else if (!leftNode.HasValue && !rightNode.HasValue)
                throw new Exception("Unable to convert operator " + node.NodeType +
                                    " to a query condition in expression: " + node);

            else
            {
                // The null side may be either operand, so both x.Name == null and null == x.Name
                // become Name~ when the map yields Name; other operators against null throw.
                if (op == "=")
                {
                    if (!rightNode.HasValue)
                        return new ConditionNode(leftNode.Value.Value + "~", newPrecedence);
                    else
                        return new ConditionNode(rightNode.Value.Value + "~", newPrecedence);
                }
                else if (op == "!=")
                {
                    if (!rightNode.HasValue)
                        return new ConditionNode(leftNode.Value.Value + "!~", newPrecedence);
                    else
                        return new ConditionNode(rightNode.Value.Value + "!~", newPrecedence);
                }
                else
                    throw new Exception("Unable to convert operator " + node.NodeType +
                                        " to a query condition in expression: " + node);
            }
        }

        #endregion

        #region Compute Runtime Constant Value

        private static X ComputeRunTimeConstantHelper<X>(Expression body)
        {
            // Evaluates the subtree to a value of type X through QueryUtilities so the typed Quote
            // overload can format it.
            return QueryUtilities.ComputeExpressionValue<X>(body);
        }

        /// <summary>
        /// Returns null for null input, '' for empty, and otherwise wraps in single quotes with
        /// each embedded quote doubled, so O'Brien becomes 'O''Brien'.
        /// </summary>
        private static string Quote(string s)
        {
            if (s == null)
                return s;

            if (s.Length <= 0)
                return "''";

            // Capacity covers the worst case in which every character is a quote and is doubled,
            // plus the two enclosing quotes.
            var builder = new StringBuilder(2 + s.Length*2).Append('\'');
            for (int i = 0; i < s.Length; ++i)
            {
                char ch = s[i];
                if (ch == '\'')
                    builder.Append("''");
                else
                    builder.Append(ch);
            }
            return builder.Append('\'').ToString();
        }

        private static string Quote(long x)
        {
            // Invariant culture keeps number text independent of the machine's regional settings.
            return x.ToString(CultureInfo.InvariantCulture);
        }

        private static string Quote(long? x)
        {
            return !x.HasValue ? null : Quote(x.Value);
        }

        private static string Quote(int x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }

        private static string Quote(int? x)
        {
            return !x.HasValue ? null : Quote(x.Value);
        }

        private static string Quote(double x)
        {
            // The r format round-trips, so the emitted text parses back to the same double.
            return x.ToString("r", CultureInfo.InvariantCulture);
        }

        private static string Quote(double? x)
        {
            return !x.HasValue ? null : Quote(x.Value);
        }

        private static string Quote(Date x)
        {
            return "'" + x.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "'";
        }

        private static string Quote(DateTime x)
        {
            return "'" + x.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        private static string Quote(TimeOfDay x)
        {
            // Each part is padded to two digits, so 9 hours, 5 minutes and 3 seconds becomes
            // '09:05:03'.
            return "'" + x.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":" + x.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" + x.Seconds.ToString("D2", CultureInfo.InvariantCulture) +
                   "'";
        }

        private static string Quote(TimeOfDay? x)
        {
            return !x.HasValue ? null : Quote(x.Value);
        }

        private static string Quote(Date? x)
        {
            return !x.HasValue ? null : Quote(x.Value);
        }

        private static string Quote(DateTime? x)
        {
            return !x.HasValue ? null : Quote(x.Value);
        }

        private static string Quote(AnnualDate x)
        {
            return "'" + x.Month + "/" + x.Day + "'";
        }

        private static string Quote(AnnualDate? x)
        {
            return !x.HasValue ? null : Quote(x.Value);
        }

        /// <summary>
        /// Unboxes the evaluated enum value as int and emits its numeric code; null stays null.
        /// </summary>
        private static string QuoteNullableEnum(object value)
        {
            if (value == null)
                return null;

            return Quote((int) value);
        }

        /// <summary>
        /// Keyed by the exact static type of the expression; each entry evaluates the subtree and
        /// formats it with the matching Quote overload, and nullable entries yield null when the
        /// value is null.
        /// </summary>
        private static readonly Dictionary<Type, Func<Expression, string>> CommonEvaluators =
            new Dictionary<Type, Func<Expression, string>>
            {
                {typeof(string), (Expression body) => Quote(ComputeRunTimeConstantHelper<string>(body))},
                {typeof(int), (Expression body) => Quote(ComputeRunTimeConstantHelper<int>(body))},
                {typeof(long), (Expression body) => Quote(ComputeRunTimeConstantHelper<long>(body))},
                {typeof(double), (Expression body) => Quote(ComputeRunTimeConstantHelper<double>(body))},
                {typeof(Date), (Expression body) => Quote(ComputeRunTimeConstantHelper<Date>(body))},
                {typeof(DateTime), (Expression body) => Quote(ComputeRunTimeConstantHelper<DateTime>(body))},
                {typeof(TimeOfDay), (Expression body) => Quote(ComputeRunTimeConstantHelper<TimeOfDay>(body))},
                {typeof(AnnualDate), (Expression body) => Quote(ComputeRunTimeConstantHelper<AnnualDate>(body))},

                {typeof(int?), (Expression body) => Quote(ComputeRunTimeConstantHelper<int?>(body))},
                {typeof(long?), (Expression body) => Quote(ComputeRunTimeConstantHelper<long?>(body))},
                {typeof(double?), (Expression body) => Quote(ComputeRunTimeConstantHelper<double?>(body))},
                {typeof(Date?), (Expression body) => Quote(ComputeRunTimeConstantHelper<Date?>(body))},
                {typeof(DateTime?), (Expression body) => Quote(ComputeRunTimeConstantHelper<DateTime?>(body))},
                {typeof(TimeOfDay?), (Expression body) => Quote(ComputeRunTimeConstantHelper<TimeOfDay?>(body))},
                {typeof(AnnualDate?), (Expression body) => Quote(ComputeRunTimeConstantHelper<AnnualDate?>(body))}
            };

        /// <summary>
        /// Converts the enum expression to int? before evaluating, so the enum's numeric code is
        /// emitted.
        /// </summary>
        private static readonly Func<Expression, string> EnumEvaluator =
            (Expression body) => Quote(ComputeRunTimeConstantHelper<int?>(Expression.Convert(body, typeof(int?))));

        /// <summary>
        /// Builds a typed evaluator for the nullable enum type at run time and invokes it
        /// dynamically, since a compile-time generic call cannot name that type.
        /// </summary>
        private static readonly Func<Expression, string> NullableEnumEvaluator =
            (Expression body) =>
                QuoteNullableEnum(QueryUtilities.MakeCustomComputeExpressionValue(body.Type).DynamicInvoke(body));

        /// <summary>
        /// Returns null for a null expression; otherwise picks an evaluator by result type, and
        /// throws when none fits.
        /// </summary>
        private static string ComputeRuntimeConstant(Expression body)
        {
            if (body == null)
                return null;

            var evaluator = TryGetEvaluatorFunc(body.Type);

            if (evaluator != null)
                return evaluator(body);

            throw new Exception(
                "Unable to convert the following expression into a condition because the resulting data type is unsuported: " +
                body);
        }

        /// <summary>
        /// Lookup order is an exact dictionary match, then plain enum, then nullable enum; null
        /// means the type is unsupported.
        /// </summary>
        private static Func<Expression, string> TryGetEvaluatorFunc(Type type)
        {
            if (CommonEvaluators.TryGetValue(type, out var evaluator))
                return evaluator;

            if (type.IsEnum)
                return EnumEvaluator;

            if (QueryUtilities.IsNullableEnum(type))
                return NullableEnumEvaluator;

            return null;
        }

        #endregion

        #region Visit

        protected override ConditionNode? VisitMember(MemberExpression node)
        {
            // Only a member read directly off the lambda parameter counts as a field; anything
            // else is treated as a value to compute.
            if (node.Expression == _parameter)
            {
                var field = node.Member as FieldInfo;
                if (field == null)
                    throw new Exception("Only fields can be converted into query conditions.");

                // Fields declared on a base type of T are refused, since their DeclaringType
                // differs from T.
                if (field.DeclaringType != typeof(T))
                    throw new Exception("Field access allowed only for objects of type " + typeof(T).Name);

                return new ConditionNode(FieldMap<T>.GetFieldName(field), OperatorPrecedence.Leaf);
            }

            // Captured locals and other members are evaluated now; a null value yields no node so
            // VisitBinary can apply the ~ and !~ forms.
            var constant = ComputeRuntimeConstant(node);
            if (constant == null)
                return null;

            return new ConditionNode(constant, OperatorPrecedence.Leaf);
        }

        protected override ConditionNode? VisitNew(NewExpression node)
        {
            return new ConditionNode(ComputeRuntimeConstant(node), OperatorPrecedence.Leaf);
        }

        protected override ConditionNode? VisitMethodCall(MethodCallExpression node)
        {
            if (node.Method == _stringContains)
            {
                var obj = Visit(node.Object);
                var arguemnt = Visit(node.Arguments[0]);
                if (obj.HasValue && arguemnt.HasValue)
                {
                    ConditionNode left = obj.Value;
                    ConditionNode right = arguemnt.Value;

                    var leftStr = left.Value;
                    var rightStr = right.Value;

                    // Operands are wrapped when their precedence is greater than Comparison, as in
                    // VisitBinary.
                    if (left.Type > OperatorPrecedence.Comparison)
                        leftStr = "(" + leftStr + ")";
                    if (right.Type > OperatorPrecedence.Comparison)
                        rightStr = "(" + rightStr + ")";

                    // If the map yields Name, x.Name.Contains("ab") becomes Name<<'ab'.
                    return new ConditionNode(leftStr + "<<" + rightStr, OperatorPrecedence.Comparison);
                }

                throw new Exception("Unable to convert " + node + " to a query condition.");
            }

            // Any other method call is evaluated in full and emitted as a literal.
            return new ConditionNode(ComputeRuntimeConstant(node), OperatorPrecedence.Leaf);
        }

        protected override ConditionNode? VisitUnary(UnaryExpression node)
        {
            // Casts are stripped so a field wrapped in a conversion, as the compiler emits for
            // enum and nullable comparisons, still maps to its field name; other unary nodes are
            // evaluated as constants.
            if (node.NodeType == ExpressionType.Convert)
                return Visit(node.Operand);

            return new ConditionNode(ComputeRuntimeConstant(node), OperatorPrecedence.Leaf);
        }

        /// <summary>
        /// Type checks are exact; the first match picks the Quote overload, and unlisted types
        /// throw.
        /// </summary>
        private string GetConstantValue(ConstantExpression node)
        {
            if (node.Type == typeof(string))
                return Quote((string) node.Value);

            if (node.Type == typeof(int))
                return Quote((int) node.Value);

            if (node.Type == typeof(int?))
                return Quote((int?) node.Value);

            // There is no short overload, so short and short? go through the int and int?
            // versions.
            if (node.Type == typeof(short))
                return Quote((short) node.Value);

            if (node.Type == typeof(short?))
                return Quote((short?) node.Value);

            if (node.Type == typeof(long))
                return Quote((long) node.Value);

            if (node.Type == typeof(long?))
                return Quote((long?) node.Value);

            if (node.Type == typeof(double))
                return Quote((double) node.Value);

            if (node.Type == typeof(double?))
                return Quote((double?) node.Value);

            if (node.Type == typeof(Date))
                return Quote((Date) node.Value);

            if (node.Type == typeof(Date?))
                return Quote((Date?) node.Value);

            if (node.Type == typeof(DateTime))
                return Quote((DateTime) node.Value);

            if (node.Type == typeof(DateTime?))
                return Quote((DateTime?) node.Value);

            if (node.Type == typeof(TimeOfDay))
                return Quote((TimeOfDay) node.Value);

            if (node.Type == typeof(TimeOfDay?))
                return Quote((TimeOfDay?) node.Value);

            // Nullable enums and plain enums are emitted as their integer codes by unboxing the
            // value as int.
            if (node.Type.IsGenericType && node.Type.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                Nullable.GetUnderlyingType(node.Type).IsEnum)
                return Quote((int) node.Value);

            if (node.Type.IsEnum)
                return Quote((int) node.Value);

            // Booleans become the bare words true and false; a null bool? never reaches here
            // because VisitConstant filters nulls first.
            if (node.Type == typeof(bool) || node.Type == typeof(bool?))
                return (bool) node.Value ? "true" : "false";

            throw new Exception(
                "Unable to convert the following expression into a condition because the resulting data type is unsuported: " +
                node);
        }

        protected override ConditionNode? VisitConstant(ConstantExpression node)
        {
            // A null constant yields no node, which VisitBinary turns into the ~ or !~ form.
            if (node.Value == null)
                return null;

            return new ConditionNode(GetConstantValue(node), OperatorPrecedence.Leaf);
        }

        #endregion
    }
}
