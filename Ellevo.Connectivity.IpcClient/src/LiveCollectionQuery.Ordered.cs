/*
 * Immutable builder for an ordered live collection query. Every refining method copies all fields
 * into a new struct with one value changed, so the receiver is never modified and copies can be
 * refined independently. It carries the connection, the service name, the advise and unadvise
 * request strings, the condition, the ordering key and comparer, the item limit and the fields
 * override. Select turns them into a LiveCollectionQueryResult<T, K, R>.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
    public readonly struct LiveCollectionQuery<T, K> : IWithConditionString
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _adviseRequest;
        private readonly string _unadviseRequest;
        private readonly string? _fieldsOverride;
        private readonly string? _condition;
        private readonly IComparer<K>? _comparer;
        private readonly int? _maxItems;
        private readonly int? _queryVersion;
        private readonly System.Linq.Expressions.Expression<Func<T, K>> _orderKey;
        private readonly LiveQueryUpdateStrategy _updateStrategy;

        internal LiveCollectionQuery(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest,
                                                          string? condition, System.Linq.Expressions.Expression<Func<T, K>> key, IComparer<K>? keyValueComparer,
                                                          int? maxItems, int? queryVersion, string? fieldsOverride, LiveQueryUpdateStrategy updateStrategy)
        {
            _connection = connection;
            _serviceName = serviceName;
            _adviseRequest = adviseRequest;
            _unadviseRequest = unadviseRequest;
            _condition = condition;
            _orderKey = key;
            _comparer = keyValueComparer;
            _maxItems = maxItems;
            _queryVersion = queryVersion;
            _fieldsOverride = fieldsOverride;
            _updateStrategy = updateStrategy;
        }

        public System.Linq.Expressions.Expression<Func<T, K>> OrderKey => _orderKey;

        /// <summary>
        /// The override can be set once per chain. Any non-null value counts as set, including the
        /// default empty string, so a later OverrideSendFields or SendFields on the result throws.
        /// Null is rejected with ArgumentNullException.
        /// </summary>
        public LiveCollectionQuery<T, K> OverrideSendFields(string fieldsOverride = "")
        {
            if(fieldsOverride == null)
            {
                throw new ArgumentNullException(nameof(fieldsOverride), "Invalid fields override string.");
            }
            if(_fieldsOverride != null)
            {
                throw new Exception("Fields already overridden.");
            }
            return new LiveCollectionQuery<T, K>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition,
                                                 _orderKey, _comparer, _maxItems, _queryVersion, fieldsOverride, _updateStrategy);
        }
        /// <summary>
        /// QueryUtilities derives the field list from the members the selector uses and turns it
        /// into the fields query string. That string then goes to OverrideSendFields, which repeats
        /// the already-overridden check.
        /// </summary>
        public LiveCollectionQuery<T, K> SendFields<R>(System.Linq.Expressions.Expression<Func<T, R>> selector)
        {
            if(_fieldsOverride != null)
            {
                throw new Exception("Fields already overridden.");
            }
            var usedFields = QueryUtilities.GetUsedFields(selector);
            var fieldsOverride = QueryUtilities.CreateFieldsQueryString(usedFields);
            return OverrideSendFields(fieldsOverride);
        }

        /// <summary>
        /// Replaces any earlier limit rather than combining with it, and the value isn't
        /// range-checked here.
        /// </summary>
        public LiveCollectionQuery<T, K> Max(int max)
        {
            return new LiveCollectionQuery<T, K>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition,
                                                 _orderKey, _comparer, max, _queryVersion, _fieldsOverride, _updateStrategy);
        }

        /// <summary>
        /// A null condition is passed on as an empty string, while the comparer and the item limit
        /// may still be null.
        /// </summary>
        public LiveCollectionQueryResult<T, K, R> Select<R>(System.Linq.Expressions.Expression<Func<T, R>> selector)
        {
            return new LiveCollectionQueryResult<T, K, R>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition ?? string.Empty,
                                                          OrderKey, selector, _comparer, _maxItems, _fieldsOverride, _updateStrategy);
        }

        /// <summary>
        /// Returns the condition as stored, which is null when none was given.
        /// </summary>
        public string? GetConditionString()
        {
            return _condition;
        }
    }
}
