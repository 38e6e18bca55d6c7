/*
 * Serializes a sequence of objects into a CSV or XML table, with one column per public instance
 * property of the element type. Each property is formatted by a delegate compiled from the
 * matching Formatters overload, and these delegates are cached per element type under a lock. Null
 * or missing property values become empty strings. CSV rows are quoted and escaped, and XML omits
 * empty fields. ExpressionToParameters calls ToTableValue by reflection when a query value is a
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    // <summary>
    // Serializes collection of <typeparamref name="DTO"/> elements into CSV or XML table value.
    // </summary>
    internal static class TableValueSerializer
    {
        private const char Quote = '"';

        /// <summary>
        /// Maps a parameter type to its single-argument Format overload; a type with no entry
        /// cannot be used as a column type.
        /// </summary>
        private static readonly Dictionary<System.Type, MethodInfo> _formatters;
        private static readonly ConstantExpression _emptyString = Expression.Constant(string.Empty, typeof(string));
        /// <summary>
        /// Cache from element type to its Func&lt;T, string&gt;[] evaluators, in the same order as
        /// the properties; guarded by locking on itself.
        /// </summary>
        private static readonly Dictionary<System.Type, Delegate[]> _evaluators = new Dictionary<System.Type, Delegate[]>();

        static TableValueSerializer()
        {
            _formatters = new Dictionary<System.Type, MethodInfo>();

            // get formatters
            IEnumerable<MethodInfo> formatters = typeof(Formatters).GetMethods(BindingFlags.Static | BindingFlags.Public).Where((method) => method.Name == "Format");
            foreach (MethodInfo formatter in formatters)
            {
                ParameterInfo[] parameters = formatter.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }

                System.Type type = parameters[0].ParameterType;
                _formatters[type] = formatter;
            }
        }

        /// <summary>
        /// A null sequence returns null rather than an empty table, and an element type without
        /// public instance properties throws before any output is produced.
        /// </summary>
        public static string ToTableValue<T>(IEnumerable<T> values, RequestFormat format)
        {
            if (values == null)
            {
                return null;
            }

            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            if (properties.Length == 0)
            {
                throw new ArgumentException("Types without properties are not supported", "values");
            }

            switch (format)
            {
                case RequestFormat.Xml:
                    return ToXml(values, properties);

                case RequestFormat.Csv:
                    return ToCsv(values, properties);

                default:
                    throw new ArgumentException("Unsupported request format", "format");
            }
        }

        /// <summary>
        /// Unlike the query-value evaluators, which produce null, a null reference or an empty
        /// Nullable here formats as an empty string; types with no matching Format overload throw.
        /// </summary>
        static Expression Format(Expression expression, System.Type type)
        {
            if (type.IsClass)
            {
                // (expression != null) ? Formatters.Format(expression) : _emptyString;
                return Expression.Condition(Expression.NotEqual(expression, Expression.Constant(null, type)),
                                            Expression.Call(null, GetFormatter(type), expression),
                                            _emptyString);
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Nullable<>))
            {
                // (expression.HasValue) ? Formatters.Format(expression.Value) : _emptyString;
                return Expression.Condition(Expression.Property(expression, "HasValue"),
                                            Expression.Call(null, GetFormatter(type.GetGenericArguments()[0]), Expression.Property(expression, "Value")),
                                            _emptyString);
            }
            else if (type.IsValueType)
            {
                // Formatters.Format(expression)
                return Expression.Call(null, GetFormatter(type), expression);
            }

            throw new ArgumentException(string.Format("Format method does not exist for type {0}", type.Name));
        }

        static MethodInfo GetFormatter(System.Type type)
        {
            MethodInfo formatter;
            if (_formatters.TryGetValue(type, out formatter))
            {
                return formatter;
            }
            throw new ArgumentException(string.Format("Format method does not exist for type {0}", type.Name));
        }

        static Func<T, string>[] GetEvaluators<T>(PropertyInfo[] properties)
        {
            // The lock makes the lookup-then-build step atomic, so concurrent callers for the same
            // T share a single compiled set.
            lock (_evaluators)
            {
                Delegate[] delegates;

                // The stored array was created as Func<T, string>[], so this cast succeeds; the
                // cache is keyed by T alone and assumes the same property array as when it was
                // built.
                if (_evaluators.TryGetValue(typeof(T), out delegates))
                {
                    // var p => Formatter.Format(p.Value);
                    return (Func<T, string>[])delegates;
                }

                Func<T, string>[] evaluators = InitEvaluators<T>(properties);
                _evaluators[typeof(T)] = evaluators;

                return evaluators;
            }
        }

        static Func<T, string>[] InitEvaluators<T>(PropertyInfo[] properties)
        {
            int count = properties.Length;
            Func<T, string>[] evaluators = new Func<T, string>[count];

            // var param
            ParameterExpression param = Expression.Parameter(typeof(T), "param");

            for (int i = 0; i < count; i++)
            {
                // param.Property
                MemberExpression prop = Expression.MakeMemberAccess(param, properties[i]);

                // format property as string
                Expression value = Format(prop, prop.Type);

                // Compiling is done once per element type; the cache in GetEvaluators reuses these
                // delegates afterwards.
                evaluators[i] = Expression.Lambda<Func<T, string>>(value, param).Compile();
            }

            return evaluators;
        }

        /// <summary>
        /// For properties Id and Name and one item {1, He said "hi"}, the output is the line
        /// `Id,Name` followed by `"1","He said ""hi"""`; an empty sequence yields the header line
        /// alone.
        /// </summary>
        static string ToCsv<T>(IEnumerable<T> values, PropertyInfo[] properties)
        {
            Func<T, string>[] evaluators = GetEvaluators<T>(properties);

            StringBuilder result = new StringBuilder();

            // header
            foreach (PropertyInfo prop in properties)
            {
                // The header is written first, so a non-empty builder means a previous column name
                // is already present.
                if (result.Length > 0)
                {
                    result.Append(',');
                }
                result.Append(prop.Name);
            }

            // body
            foreach (T item in values)
            {
                // The line break is written before each row, so there is no trailing newline.
                result.AppendLine();

                for (int i = 0; i < evaluators.Length; i++)
                {
                    if (i > 0)
                    {
                        result.Append(',');
                    }
                    WriteField(result, evaluators[i](item));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Produces Root, then one Row per item, each holding Field elements with a Name attribute;
        /// for example, `&lt;Row&gt;&lt;Field Name="Id"&gt;1&lt;/Field&gt;&lt;/Row&gt;`.
        /// </summary>
        static string ToXml<T>(IEnumerable<T> values, PropertyInfo[] properties)
        {
            Func<T, string>[] evaluators = GetEvaluators<T>(properties);

            var table = new XElement("Root");

            // body
            foreach (T item in values)
            {
                XElement row = new XElement("Row");
                table.Add(row);

                for (int i = 0; i < evaluators.Length; ++i)
                {
                    string value = evaluators[i](item);
                    // Null and empty values produce no Field element, so the absence of a field
                    // stands for an empty value.
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }

                    XAttribute column = new XAttribute("Name", properties[i].Name);
                    row.Add(new XElement("Field", column, value));
                }
            }

            return table.ToString();
        }

        /// <summary>
        /// Every field is quoted, even when it contains no comma or quote, and each embedded double
        /// quote is doubled.
        /// </summary>
        static void WriteField(StringBuilder result, string value)
        {
            result.Append(Quote);
            foreach (char ch in value)
            {
                result.Append(ch);
                if (ch == Quote)
                {
                    result.Append(ch);
                }
            }
            result.Append(Quote);
        }
    }
}
