/*
 * Query builder that carries a raw condition string instead of a predicate. Like the unconditioned
 * query, each call returns a new copy, the data block and the sent-fields override can each be set
 * once, and Select packs fields, condition, deserializer and data block into an AsyncQueryResult.
 * Further Where calls append condition strings. QueryUtilities joins the query version onto the
 * condition only when GetConditionString runs.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Not declared readonly like AsyncQuery, but every field is readonly, so an instance never
    /// changes after construction.
    /// </summary>
    public struct AsyncQueryWithCustomCondition<T> : IAsyncQuery<T>, IWithConditionString
    {
        readonly IAsyncServerConnection _connection;
        readonly string _serviceName;
        readonly string _requestName;
        readonly string _fieldsOverride;
        /// <summary>
        /// Raw condition text, either as passed in or as joined by Where; null or empty means there
        /// is no condition yet.
        /// </summary>
        readonly string _condition;
        readonly FieldValue[,] _dataBlock;
        readonly int? _queryVersion;

        public AsyncQueryWithCustomCondition(IAsyncServerConnection connection, 
            string serviceName, string requestName, string condition,
            string fieldsOverride = null, FieldValue[,] dataBlock = null, int? queryVersion = null)
        {
            _connection = connection;
            _serviceName = serviceName;
            _requestName = requestName;
            _condition = condition;
            _fieldsOverride = fieldsOverride;
            _dataBlock = dataBlock;
            _queryVersion = queryVersion;
        }

        public AsyncQueryWithCustomCondition<T> WithDataBlock(FieldValue[,] dataBlock)
        {
            if (_dataBlock != null)
            {
                throw new Exception("Already have a data block.");
            }

            return new AsyncQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, _condition, _fieldsOverride, dataBlock, _queryVersion);
        }

        /// <summary>
        /// As in AsyncQuery, "" is a valid override that makes Select send an empty fields string;
        /// only null is refused.
        /// </summary>
        public AsyncQueryWithCustomCondition<T> OverrideSendFields(string fieldsOverride = "")
        {
            if (fieldsOverride == null)
            {
                throw new ArgumentNullException(nameof(fieldsOverride), "Invalid fields override string.");
            }
            if (_fieldsOverride != null)
            {
                throw new Exception("Fields already overridden.");
            }

            return new AsyncQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, _condition, fieldsOverride, _dataBlock, _queryVersion);
        }

        public AsyncQueryWithCustomCondition<T> SendFields<R>(Expression<Func<T, R>> selector)
        {
            if (_fieldsOverride != null)
            {
                throw new Exception("Fields already overridden.");
            }

            var usedFields = QueryUtilities.GetUsedFields(selector);
            var fields = QueryUtilities.CreateFieldsQueryString(usedFields);
            return OverrideSendFields(fields);
        }

        public AsyncQueryWithCustomCondition<T> Where(string condition)
        {
            // With no current condition, the new one replaces it, and an empty new condition keeps
            // this query unchanged. Otherwise the two are joined with a comma, so "a" followed by
            // "b" gives "a,b".
            if (string.IsNullOrEmpty(_condition)) // Usually this should not happen.
            {
                return new AsyncQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, condition, _fieldsOverride, _dataBlock, _queryVersion);
            }
            if (string.IsNullOrEmpty(condition)) // Usually this should not happen.
            {
                return this;
            }
            var combinedCondition = _condition + "," + condition;
            return new AsyncQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, combinedCondition, _fieldsOverride, _dataBlock, _queryVersion);
        }

        public AsyncQueryResult<R> Select<R>(Expression<Func<T, R>> selector)
        {
            var usedFields = QueryUtilities.GetUsedFields(selector);
            // An override replaces the selector-derived fields in the request, while the
            // deserializer still reads the selector's usedFields.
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
            // dateTimeKey reaches the fields string only when no override is set;
            // keyValueNormalizer goes to the deserializer either way.
            var fieldsQuery = _fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(fields, dateTimeKey);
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
        /// Condition sent with Select: the stored text with the query-version condition appended by
        /// QueryUtilities.
        /// </summary>
        public string GetConditionString()
            => QueryUtilities.AppendQueryVersionCondition(_condition, _queryVersion);
    }
}
