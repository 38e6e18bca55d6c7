/*
 * Turns the body of a predicate lambda such as `x => x.A == 1 && x.B == "b"` into a flat list of
 * name/value query parameters. Each Visit override maps one kind of expression node to a
 * ParameterNode: references to the lambda parameter become names, and everything else is evaluated
 * at run time and formatted into a string value. VisitBinary then pairs names with values on `==`
 * and flattens `&&` chains, and ConvertExpression accepts only a pair or a list as the final
 * result. Scalar values are formatted with evaluators compiled once per type from the Formatters
 * overloads. Sequences are serialized through TableValueSerializer in the request format given to
 * the constructor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    // <summary>
    // Translates normalized expression into an enumerable of parameteres.
    // </summary>
    // <typeparam name="T">DTO type.</typeparam>
    internal class ExpressionToParameters<T> : ExpressionTranslator<ParameterNode>
    {
        /// <summary>
        /// Generic method definitions of the marker calls; VisitMethodCall compares each call's
        /// definition against these to find explicit parameter names.
        /// </summary>
        private static readonly MethodInfo _paramMethod;
        private static readonly MethodInfo _paramUrlMethod;
        private static readonly MethodInfo _paramBodyMethod;
        private static readonly MethodInfo _toTableValueMethod;
        /// <summary>
        /// Typed null string, used as the "no value" branch of the conditional expressions built in
        /// CreateEvaluator.
        /// </summary>
        private static readonly ConstantExpression _nullString;
        /// <summary>
        /// Maps a value's static type to a compiled function that evaluates an expression of that
        /// type and returns its formatted string, or null when the value is null.
        /// </summary>
        private static readonly Dictionary<System.Type, System.Func<Expression, string>> _commonEvaluators;
        /// <summary>
        /// Passed to ToTableValue when a value is a sequence, choosing its CSV or XML
        /// serialization.
        /// </summary>
        private readonly RequestFormat _format;
        /// <summary>
        /// The lambda parameter of the expression being converted; it is overwritten by every
        /// ConvertExpression call and is used to recognise field accesses and marker calls on the
        /// current object.
        /// </summary>
        private ParameterExpression _parameter;

        static ExpressionToParameters()
        {
            _paramMethod = typeof(QueryExtensions).GetMethod("Param");
            // ParamUrl and ParamBody are looked up among non-public static methods, unlike Param.
            _paramUrlMethod = typeof(QueryExtensions).GetMethod("ParamUrl", BindingFlags.NonPublic | BindingFlags.Static);
            _paramBodyMethod = typeof(QueryExtensions).GetMethod("ParamBody", BindingFlags.NonPublic | BindingFlags.Static);
            _toTableValueMethod = typeof(TableValueSerializer).GetMethod("ToTableValue");
            _nullString = Expression.Constant(null, typeof(string));
            _commonEvaluators = new Dictionary<System.Type, System.Func<Expression, string>>();

            // create common evaluators
            IEnumerable<MethodInfo> formatters = typeof(Formatters).GetMethods(BindingFlags.Static | BindingFlags.Public).Where((method) => method.Name == "Format");
            foreach (MethodInfo formatter in formatters)
            {
                ParameterInfo[] parameters = formatter.GetParameters();
                // Only single-argument Format overloads become evaluators, keyed by that
                // argument's type.
                if (parameters.Length == 1)
                {
                    CreateEvaluator(formatter, parameters[0].ParameterType);
                }
            }
        }

        public ExpressionToParameters(RequestFormat format)
        {
            this._format = format;
        }

        /// <summary>
        /// Builds and registers an evaluator that calls
        /// QueryUtilities.ComputeExpressionValue&lt;type&gt; on the incoming expression and passes
        /// the result to the formatter, guarding reference and Nullable types against null.
        /// </summary>
        private static void CreateEvaluator(MethodInfo formatter, System.Type type)
        {
            MethodInfo tryGetArgumentValueMethod = typeof(QueryUtilities).GetMethod("ComputeExpressionValue").MakeGenericMethod(type);

            ParameterExpression parameter = Expression.Parameter(typeof(Expression), "expression");
            Expression optionalValue = Expression.Call(null, tryGetArgumentValueMethod, parameter);

            Expression formattedValue = null;
            if (type.IsClass)
            {
                // (optionalValue != null) ? Formatters.Format(optionalValue) : null
                formattedValue = Expression.Condition(
                    Expression.NotEqual(optionalValue, Expression.Constant(null, type)),
                    Expression.Call(null, formatter, optionalValue),
                    _nullString);
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Nullable<>))
            {
                // (optionalValue.HasValue) ? Formatters.Format(optionalValue.Value) : null
                formattedValue = Expression.Condition(
                    Expression.Property(optionalValue, "HasValue"),
                    Expression.Call(null, formatter, Expression.Property(optionalValue, "Value")),
                    _nullString);
            }
            else if (type.IsValueType)
            {
                // Formatters.Format(optionalValue)
                formattedValue = Expression.Call(null, formatter, optionalValue);
                // A value-type formatter also registers its Nullable form, so Format(int) yields
                // evaluators for both int and int?; the recursive call goes through the Nullable
                // branch.
                CreateEvaluator(formatter, typeof(System.Nullable<>).MakeGenericType(type));
            }

            // Types that are neither classes nor value types, such as interfaces, get no
            // evaluator.
            if (formattedValue != null)
            {
                System.Func<Expression, string> toString = Expression.Lambda<System.Func<Expression, string>>(formattedValue, parameter).Compile();
                _commonEvaluators.Add(type, toString);
            }
        }

        /// <summary>
        /// The visited body must reduce to one Parameter or a Parameters list; a lone name (for
        /// example `x =&gt; x.Flag`) or a lone value throws.
        /// </summary>
        public IEnumerable<QueryParameter> ConvertExpression(Expression<System.Func<T, bool>> expression)
        {
            this._parameter = expression.Parameters[0];
            ParameterNode parameterNode = this.Visit(expression.Body);

            return parameterNode.Match(
                (name) => { throw new System.Exception("Field without value is not valid Avalanche condition."); },
                (value) => { throw new System.Exception("Value without field is not valid Avalanche condition."); },
                (parameter) => ToEnumerable(new QueryParameter(parameter.Name.Name, parameter.Value.Value, parameter.Name.Type)),
                (parameters) => parameters.Items.Select((parameter) => new QueryParameter(parameter.Name.Name, parameter.Value.Value, parameter.Name.Type)));
        }

        /// <summary>
        /// Only `==` and `&amp;&amp;` are translated; for example, `x.Id == 5` becomes
        /// Parameter(name of Id, "5"), while `||`, `!=` or `&lt;` fall through to the exception at
        /// the end.
        /// </summary>
        protected override ParameterNode VisitBinary(BinaryExpression node)
        {
            if (node.NodeType == ExpressionType.Equal)
            {
                // The left operand must visit to a ParameterName and the right to a
                // ParameterValue; any other node kind becomes null here, so reversed operands such
                // as `5 == x.Id` are rejected.
                ParameterName name = this.Visit(node.Left).Match((_name) => _name, (_value) => null, (parameter) => null, (parameters) => null);
                ParameterValue value = this.Visit(node.Right).Match((_name) => null, (_value) => _value, (parameter) => null, (parameters) => null);

                if (name != null && value != null)
                {
                    return new Parameter(name, value);
                }
                else if (name == null)
                {
                    // When both sides are wrong, the left-side message is the one reported.
                    throw new System.Exception("Only known Avalanche fields are allowed on the left side of equality test.");
                }
                else
                {
                    throw new System.Exception("Only simple values are allowed on the right side of equality test.");
                }
            }
            else if (node.NodeType == ExpressionType.AndAlso)
            {
                // Each side of `&&` may be a single pair or an already-flattened list, so nested
                // conjunctions end up as one list in left-to-right order.
                IEnumerable<Parameter> left = 
                    this.Visit(node.Left).Match(
                        (name) => null,
                        (value) => null,
                        (parameter) => ToEnumerable(parameter),
                        (parameters) => parameters.Items);
                IEnumerable<Parameter> right = 
                    this.Visit(node.Right).Match(
                        (name) => null,
                        (value) => null,
                        (parameter) => ToEnumerable(parameter),
                        (parameters) => parameters.Items);

                if (left != null && right != null)
                {
                    return new Parameters(left.Concat(right));
                }
            }

            // Also reached when either side of `&&` is a bare name or value.
            throw new System.Exception(string.Format("Unable to convert following expression to an Avalanche condition: {0}", node));
        }

        protected override ParameterNode VisitMember(MemberExpression node)
        {
            // we only allow validation of current object
            if (node.Expression == this._parameter)
            {
                // Properties are rejected; only public or private fields of the DTO map to query
                // fields.
                FieldInfo field = node.Member as FieldInfo;
                if (field == null)
                {
                    throw new System.Exception("Only fields can be converted into Avalanche query conditions.");
                }
                // Fields inherited from a base class of T fail this check because their
                // DeclaringType is the base type.
                if (field.DeclaringType != typeof(T))
                {
                    throw new System.Exception("Field access allowed only for objects of type " + typeof(T).Name);
                }

                // The wire name comes from FieldMap<T>, and its placement is left to
                // ParameterType.Auto.
                return new ParameterName(FieldMap<T>.GetFieldName(field), ParameterType.Auto);
            }
            else
            {
                // Members not accessed on the lambda parameter, such as captured locals or static
                // fields, are evaluated now and sent as values.
                return ComputeRuntimeConstant(node);
            }
        }

        protected override ParameterNode VisitNew(NewExpression node)
        {
            return ComputeRuntimeConstant(node);
        }

        protected override ParameterNode VisitMethodCall(MethodCallExpression node)
        {
            MethodInfo method = node.Method;
            ReadOnlyCollection<Expression> arguments = node.Arguments;

            // A marker call on the lambda parameter supplies the field name directly; its second
            // argument is evaluated as a string, and the chosen method fixes the placement as
            // Auto, Url or Body.
            if (method.IsGenericMethod && method.GetGenericMethodDefinition() == _paramMethod && arguments[0] == this._parameter)
            {
                return new ParameterName(QueryUtilities.ComputeExpressionValue<string>(arguments[1]), ParameterType.Auto);
            }
            else if (method.IsGenericMethod && method.GetGenericMethodDefinition() == _paramUrlMethod && arguments[0] == this._parameter)
            {
                return new ParameterName(QueryUtilities.ComputeExpressionValue<string>(arguments[1]), ParameterType.Url);
            }
            else if (method.IsGenericMethod && method.GetGenericMethodDefinition() == _paramBodyMethod && arguments[0] == this._parameter)
            {
                return new ParameterName(QueryUtilities.ComputeExpressionValue<string>(arguments[1]), ParameterType.Body);
            }

            return ComputeRuntimeConstant(node);
        }

        protected override ParameterNode VisitUnary(UnaryExpression node)
        {
            // Conversions are skipped, so that comparisons the compiler wraps in Convert (for
            // example a lifted nullable or an enum widened to int) still reach the underlying
            // field or value.
            if (node.NodeType == ExpressionType.Convert)
            {
                return this.Visit(node.Operand);
            }
            else
            {
                return ComputeRuntimeConstant(node);
            }
        }

        protected override ParameterNode VisitConstant(ConstantExpression node)
        {
            // A literal null becomes a value with a null string, so `x.F == null` yields a
            // parameter whose Value is null.
            if (node.Value == null)
            {
                // special case for IS NULL
                return new ParameterValue(null);
            }
            else
            {
                return ComputeRuntimeConstant(node);
            }
        }

        private ParameterNode ComputeRuntimeConstant(Expression body)
        {
            return new ParameterValue(ComputeRuntimeConstantImpl(body));
        }

        /// <summary>
        /// Formats a run-time value by walking its static type and its base types to find a
        /// registered evaluator, then falls back to table serialization for IEnumerable&lt;&gt;
        /// types, and throws for anything else.
        /// </summary>
        private string ComputeRuntimeConstantImpl(Expression body)
        {
            if (body == null)
            {
                return null;
            }
            System.Func<Expression, string> evaluator;

            // Traverse the class hierarchy (if enum is defined just after  int)
            for (System.Type type = body.Type; type != null; type = type.BaseType)
            {
                // An enum is converted to int before the lookup, so enum values are sent as their
                // numeric value through the int evaluator.
                if (type.IsEnum)
                {
                    body = Expression.Convert(body, typeof(int));
                    type = typeof(int);
                }
                // Try to find a common type
                if (_commonEvaluators.TryGetValue(type, out evaluator))
                {
                    return evaluator(body);
                }
            }

            // Try to identify enumerable types
            foreach (System.Type type in ToEnumerable(body.Type).Concat(body.Type.GetInterfaces()))
            {
                // The value's type itself is checked first and then its interfaces, so both a
                // declared IEnumerable<Row> and a List<Row> take this branch.
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    // Evaluates the sequence once; a null sequence keeps the statically declared
                    // element type and ends up as a null string because ToTableValue returns null
                    // for null input.
                    IEnumerable<object> values = QueryUtilities.ComputeExpressionValue<IEnumerable<object>>(body);
                    // For a non-null sequence, the element type comes from the runtime object, so
                    // an expression typed IEnumerable<object> holding a List<Row> is serialized
                    // with Row's properties.
                    System.Type elementType = (values != null) ? GetMostDerivedType(values) : type.GetGenericArguments()[0];
                    // Without a value, the constant is given the interface type explicitly,
                    // because a bare null constant would be typed object and could not bind to
                    // ToTableValue's parameter.
                    ConstantExpression constant = (values != null) ? Expression.Constant(values) : Expression.Constant(values, type);
                    
                    // We have to use reflection as well because parameter types are defined at run time.
                    MethodInfo formatMethod = _toTableValueMethod.MakeGenericMethod(elementType);
                    // The element type is only known at run time, so the generic call is built as
                    // an expression and evaluated instead of being invoked directly.
                    MethodCallExpression formatCall = Expression.Call(null, formatMethod, constant, Expression.Constant(this._format));
                    return QueryUtilities.ComputeExpressionValue<string>(formatCall);
                }
            }

            throw new System.Exception("Unable to convert the following expression into a condition because the resulting data type is unsuported: " + body.ToString());
        }

        /// <summary>
        /// Returns the type argument of the first IEnumerable&lt;&gt; interface that GetInterfaces
        /// reports for the runtime object, or X when none is found.
        /// </summary>
        private static System.Type GetMostDerivedType<X>(IEnumerable<X> values)
        {
            foreach (System.Type type in values.GetType().GetInterfaces())
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    return type.GetGenericArguments()[0];
                }
            }
            return typeof(X);
        }

        /// <summary>
        /// Wraps one item as a lazily produced single-element sequence, so it can be concatenated
        /// with lists.
        /// </summary>
        private static IEnumerable<U> ToEnumerable<U>(U value)
        {
            yield return value;
        }
    }
}
