using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Turns query expressions into the parts of a request: the field list (field ids without
    /// their <c>gv.</c> prefix, comma separated), the condition string, and the data block.
    /// </summary>
    public static class QueryUtilities
    {
        private const string QueryVersionField = "gv.queryversion";

        /// <summary>The field ids a selector reads from its row, in the order first met.</summary>
        public static List<string> GetUsedFields<T, R>(Expression<Func<T, R>> selector)
        {
            var collector = new QueryFieldCollector<T>();
            collector.Visit(selector ?? throw new ArgumentNullException(nameof(selector)));
            return collector.ToList();
        }

        public static string CreateFieldsQueryString(IEnumerable<string> fields)
            => string.Join(",", fields.Select(AsyncQueryHelpers.StripGvPrefix));

        public static string CreateFieldsQueryString(IEnumerable<CustomField> fields, string dateTimeKey)
            => CreateFieldsQueryString(AsyncQueryHelpers.GetQueryFields(fields, dateTimeKey));

        /// <summary>The condition string of a predicate, such as <c>gv.pricesymbol='X',gv.barinterval=1</c>.</summary>
        public static string ExpressionToConditionString<T>(Expression<Func<T, bool>> predicate, int? queryVersion = null)
        {
            var condition = predicate == null ? null : new ExpressionToBraveTiaCondition<T>().ConvertExpression(predicate);
            return AppendQueryVersionCondition(condition?.Value, queryVersion);
        }

        public static string GetConditionForQueryVersion(int? queryVersion)
            => queryVersion.HasValue ? QueryVersionField + "=" + queryVersion.Value : null;

        public static string AppendQueryVersionCondition(string condition, int? queryVersion)
        {
            var versionCondition = GetConditionForQueryVersion(queryVersion);
            if (versionCondition == null)
                return condition;
            return string.IsNullOrEmpty(condition) ? versionCondition : condition + "," + versionCondition;
        }

        /// <summary>Evaluates an expression that does not depend on the query's row.</summary>
        public static X ComputeExpressionValue<X>(Expression expression)
        {
            if (expression is ConstantExpression constant && (constant.Value is X || constant.Value == null))
                return (X)constant.Value;
            return Expression.Lambda<Func<X>>(Expression.Convert(expression, typeof(X))).Compile()();
        }

        /// <summary>A <c>Func&lt;Expression, type&gt;</c> that evaluates an expression as <paramref name="type"/>.</summary>
        public static Delegate MakeCustomComputeExpressionValue(Type type)
            => typeof(QueryUtilities).GetMethod(nameof(ComputeExpressionValue))
                .MakeGenericMethod(type)
                .CreateDelegate(typeof(Func<,>).MakeGenericType(typeof(Expression), type));

        public static bool IsNullableEnum(Type type) => Nullable.GetUnderlyingType(type)?.IsEnum == true;

        /// <summary>The data block of a request: the values as a GV5 table, or nothing.</summary>
        public static ArraySegment<byte> ToGv5Block(FieldValue[,] dataBlock)
        {
            if (dataBlock == null)
                return default;
            var writer = new BigEndianWriter(withLengthPrefix: false);
            Gv5Serializer.WriteTable(writer, dataBlock);
            return writer.ToBlock();
        }
    }
}
