/*
 * Query builder whose condition is a typed predicate expression, translated to condition text only
 * when GetConditionString runs. A further predicate Where merges into a single lambda joined with
 * AndAlso. A string Where converts the predicate to text and switches to the custom-condition
 * builder. The data block and sent-fields override follow the same set-once rules as the other
 * builders, and Select produces the AsyncQueryResult the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    public struct AsyncQueryWithPredicateCondition<T> : IAsyncQuery<T>, IWithConditionString
    {
        readonly IAsyncServerConnection _connection;
        readonly string _serviceName;
        readonly string _requestName;
        readonly string _fieldsOverride;
        /// <summary>
        /// A null predicate lets the next predicate Where take its place unchanged.
        /// </summary>
        readonly Expression<Func<T, bool>> _predicate;
        readonly FieldValue[,] _dataBlock;
        readonly int? _queryVersion;

        public AsyncQueryWithPredicateCondition(IAsyncServerConnection connection,
            string serviceName, string requestName, Expression<Func<T, bool>> predicate,
            string fieldsOverride = null, FieldValue[,] dataBlock = null, int? queryVersion = null)
        {
            _connection = connection;
            _serviceName = serviceName;
            _requestName = requestName;
            _predicate = predicate;
            _fieldsOverride = fieldsOverride;
            _dataBlock = dataBlock;
            _queryVersion = queryVersion;
        }

        public AsyncQueryWithPredicateCondition<T> WithDataBlock(FieldValue[,] dataBlock)
        {
            if (_dataBlock != null)
            {
                throw new Exception("Already have a data block.");
            }

            return new AsyncQueryWithPredicateCondition<T>(_connection, _serviceName, _requestName, _predicate, _fieldsOverride, dataBlock, _queryVersion);
        }

        public AsyncQueryWithPredicateCondition<T> OverrideSendFields(string fieldsOverride = "")
        {
            if (fieldsOverride == null)
            {
                throw new ArgumentNullException(nameof(fieldsOverride), "Invalid fields override string.");
            }
            if (_fieldsOverride != null)
            {
                throw new Exception("Fields already overridden.");
            }

            return new AsyncQueryWithPredicateCondition<T>(_connection, _serviceName, _requestName, _predicate, fieldsOverride, _dataBlock, _queryVersion);
        }

        /// <summary>
        /// Field names come from what the selector reads, joined by QueryUtilities, and then pass
        /// through OverrideSendFields, which repeats the set-once check.
        /// </summary>
        public AsyncQueryWithPredicateCondition<T> SendFields<R>(Expression<Func<T, R>> selector)
        {
            if (_fieldsOverride != null)
            {
                throw new Exception("Fields already overridden.");
            }

            var usedFields = QueryUtilities.GetUsedFields(selector);
            var fields = QueryUtilities.CreateFieldsQueryString(usedFields);
            return OverrideSendFields(fields);
        }

        public AsyncQueryWithPredicateCondition<T> Where(Expression<Func<T, bool>> predicate)
        {
            if (_predicate == null) // Usually this should not happen.
            {
                return new AsyncQueryWithPredicateCondition<T>(_connection, _serviceName, _requestName, predicate, _fieldsOverride, _dataBlock, _queryVersion);
            }
            // Both bodies must share one parameter. The second predicate's parameter is replaced
            // with the first's, because otherwise the combined lambda would refer to a parameter
            // it does not declare. For x => x.A > 1 and y => y.B < 2, the result is x => x.A > 1
            // && x.B < 2.
            var conditionbody1 = _predicate.Body;
            var conditionbody2 = predicate.Body;

            // Adding 2 conditions in a lambda expression
            conditionbody2 = ExpressionReplacementVisitor.Replace(conditionbody2, predicate.Parameters[0], _predicate.Parameters[0]);
            // AndAlso keeps short-circuit evaluation, and the result reuses the first predicate's
            // parameter list.
            var lambdaExpr = Expression.Lambda<Func<T, bool>>(Expression.AndAlso(conditionbody1, conditionbody2), _predicate.Parameters);
            return new AsyncQueryWithPredicateCondition<T>(_connection, _serviceName, _requestName, lambdaExpr, _fieldsOverride, _dataBlock, _queryVersion);
        }

        public AsyncQueryWithCustomCondition<T> Where(string condition)
        {
            // Passing null as the version keeps it out of this text. The returned query still
            // holds _queryVersion, so the version is appended once, by that query's
            // GetConditionString.
            var mainCondition = QueryUtilities.ExpressionToConditionString(_predicate, null);
            // Empty translated text leaves only the string condition, and an empty string
            // condition leaves only the translated text. Otherwise the predicate text comes first,
            // so translated "p" plus condition "q" gives "p,q".
            if (string.IsNullOrEmpty(mainCondition)) // Usually this should not happen.
            {
                return new AsyncQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, condition, _fieldsOverride, _dataBlock, _queryVersion);
            }
            if (string.IsNullOrEmpty(condition)) // Usually this should not happen.
            {
                return new AsyncQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, mainCondition, _fieldsOverride, _dataBlock, _queryVersion);
            }
            var combinedCondition = mainCondition + "," + condition;
            return new AsyncQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, combinedCondition, _fieldsOverride, _dataBlock, _queryVersion);
        }

        public AsyncQueryResult<R> Select<R>(Expression<Func<T, R>> selector)
        {
            var usedFields = QueryUtilities.GetUsedFields(selector);
            // The override wins for the sent fields, while the deserializer still uses the
            // selector's usedFields.
            var fields = _fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(usedFields);
            var condition = GetConditionString();
            var deserializer = TableDataDeserializer.CreateRowDeserializer(selector, usedFields);
            var dataBlock = QueryUtilities.ToGv5Block(_dataBlock);
            return new AsyncQueryResult<R>(_connection, _serviceName, _requestName, fields, condition ?? string.Empty, deserializer, dataBlock);
        }

        public AsyncQueryResult<FieldValues> Select(
            IEnumerable<CustomField> fields, 
            string dateTimeKey = null,
            Func<DateTime?, DateTime?> keyValueNormalizer = null)
        {
            var fieldsQuery = _fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(fields, dateTimeKey);
            // The predicate is translated here, on every Select, together with the query version.
            var condition = GetConditionString();
            var deserializer = TableDataDeserializer.CreateRowDeserializer(fields, keyValueNormalizer);
            var dataBlock = QueryUtilities.ToGv5Block(_dataBlock);
            return new AsyncQueryResult<FieldValues>(_connection, _serviceName, _requestName, fieldsQuery, condition ?? string.Empty, deserializer, dataBlock);
        }

        IAsyncQueryResult<R> IAsyncQuery<T>.Select<R>(Expression<Func<T, R>> selector)
            => Select(selector);

        IAsyncQueryResult<FieldValues> IAsyncQuery<T>.Select(IEnumerable<CustomField> fields, string dateTimeKey, Func<DateTime?, DateTime?> keyValueNormalizer)
            => Select(fields, dateTimeKey, keyValueNormalizer);

        /// <summary>
        /// Unlike the custom-condition builder, this one passes the version into the translation
        /// instead of appending it afterwards.
        /// </summary>
        public string GetConditionString()
            => QueryUtilities.ExpressionToConditionString(_predicate, _queryVersion);
    }
}
