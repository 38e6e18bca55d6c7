/*
 * Builds a live query step by step as an immutable struct. Each builder method returns a new
 * LiveQuery that copies the connection, service name, advise and unadvise requests, condition and
 * fields override, so the original value stays unchanged. Conditions are appended with commas. The
 * fields override can be set only once. QueryFields turns the query into a LiveDynamicQuery, and
 * Select ends the chain by building a LiveQueryResult and returning its result object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    public struct LiveQuery<T> where T : new()
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _adviseRequest;
        private readonly string _unadviseRequest;
        private readonly string _fieldsOverride;
        private readonly string _condition;

        /// <summary>
        /// The predicate becomes a condition string through QueryUtilities, with queryVersion
        /// passed along. dontSendFields stores "" as the fields override, so a later
        /// OverrideSendFields or SendFields call throws.
        /// </summary>
        public LiveQuery(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest, Expression<Func<T, bool>> predicate = null, bool dontSendFields = false, int? queryVersion = null) :
            this(connection, serviceName, adviseRequest, unadviseRequest,
                QueryUtilities.ExpressionToConditionString(predicate, queryVersion),
                dontSendFields ? "" : null)
        {
        }

        private LiveQuery(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest, string condition, string fieldsOverride = null)
        {
            _connection = connection;
            _serviceName = serviceName;
            _adviseRequest = adviseRequest;
            _unadviseRequest = unadviseRequest;
            _condition = condition;
            _fieldsOverride = fieldsOverride;
        }

        /// <summary>
        /// _fieldsOverride is left out because null is its valid "not yet overridden" state.
        /// </summary>
        [ContractInvariantMethod]
        private void ObjectInvariant()
        {
            Contract.Invariant(_connection is object);
            Contract.Invariant(_serviceName is object);
            Contract.Invariant(_adviseRequest is object);
            Contract.Invariant(_unadviseRequest is object);
            Contract.Invariant(_condition is object);
        }

        /// <summary>
        /// Null is rejected because null marks "no override". Any non-null value, including the
        /// default "", counts as set.
        /// </summary>
        public LiveQuery<T> OverrideSendFields(string fieldsOverride = "")
        {
            if (fieldsOverride is null)
                throw new ArgumentNullException(nameof(fieldsOverride), "Invalid fields override string.");

            if (_fieldsOverride != null)
                throw new Exception("Fields already overriden.");

            return new LiveQuery<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition, fieldsOverride);
        }

        /// <summary>
        /// The check runs before the selector is analysed, so a repeated override fails before any
        /// field string is built.
        /// </summary>
        public LiveQuery<T> SendFields<R>(Expression<Func<T, R>> selector)
        {
            if (_fieldsOverride != null)
                throw new Exception("Fields already overriden.");

            var usedFields = QueryUtilities.GetUsedFields(selector);
            var fieldsString = QueryUtilities.CreateFieldsQueryString(usedFields);
            return OverrideSendFields(fieldsString);
        }

        public LiveQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            return Where(QueryUtilities.ExpressionToConditionString(predicate));
        }

        /// <summary>
        /// Example: an existing condition "a=1" plus "b=2" gives "a=1,b=2". A null or empty
        /// existing condition is replaced by the new one.
        /// </summary>
        public LiveQuery<T> Where(string condition)
        {
            return new LiveQuery<T>(
                _connection,
                _serviceName,
                _adviseRequest,
                _unadviseRequest,
                _condition == null || _condition == "" ? condition : _condition + "," + condition,
                _fieldsOverride);
        }

        /// <summary>
        /// The fields override is not passed on; the given field list is used instead.
        /// </summary>
        public LiveDynamicQuery<T> QueryFields(IEnumerable<string> fieldsList)
        {
            return new LiveDynamicQuery<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition, fieldsList);
        }

        public LiveDynamicQuery<T> QueryFields(params string[] fields)
        {
            return new LiveDynamicQuery<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition, fields);
        }

        /// <summary>
        /// The result object is built from every stored setting, including the fields override.
        /// </summary>
        public R Select<R>(Expression<Func<T, R>> selector) where R : SingleLiveObject
        {
            var result = new LiveQueryResult<T, R>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition, selector, _fieldsOverride);

            return result.Result;
        }
    }
}
