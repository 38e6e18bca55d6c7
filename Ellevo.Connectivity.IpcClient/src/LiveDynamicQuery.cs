/*
 * Immutable builder for a single live object. The constructor rejects null arguments and copies
 * the field list into an array, and every refining method returns a new struct. Select hands the
 * collected values to LiveDynamicQueryResult<T, R>, which subscribes and returns only the live
 * object. Disposing that object through LiveDynamicObjectBase.Dispose is what ends the
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    public readonly struct LiveDynamicQuery<T> where T : new()
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _adviseRequest;
        private readonly string _unadviseRequest;
        private readonly string? _condition;
        private readonly string[] _queryFields;

        public LiveDynamicQuery(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest, string condition, IEnumerable<string> fieldsList)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _serviceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
            _adviseRequest = adviseRequest ?? throw new ArgumentNullException(nameof(adviseRequest));
            _unadviseRequest = unadviseRequest ?? throw new ArgumentNullException(nameof(unadviseRequest));
            _queryFields = (fieldsList ?? throw new ArgumentNullException(nameof(fieldsList))).ToArray();
            _condition = condition ?? throw new ArgumentNullException(nameof(condition));
        }

        /// <summary>
        /// The predicate goes through PredicateUtils.CheckPredicate before it is converted.
        /// Conditions accumulate, joined by a comma: an existing "a" plus a predicate that converts
        /// to "b" gives "a,b". With no condition yet, the converted string stands alone.
        /// </summary>
        public LiveDynamicQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            PredicateUtils.CheckPredicate(predicate);
            if (_condition == null || _condition == "")
            {
                return new LiveDynamicQuery<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest,
                                               QueryUtilities.ExpressionToConditionString(predicate), _queryFields);
            }
            string condition = _condition + "," + QueryUtilities.ExpressionToConditionString(predicate);
            return new LiveDynamicQuery<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, condition, _queryFields);
        }

        /// <summary>
        /// Appends to the existing fields rather than replacing them, and keeps duplicates. The
        /// constructor's ToArray materialises the lazy concatenation at once.
        /// </summary>
        public LiveDynamicQuery<T> QueryFields(IEnumerable<string> fieldsList)
        {
            return new LiveDynamicQuery<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest,
                                           _condition, _queryFields.Concat(fieldsList ?? throw new ArgumentNullException(nameof(fieldsList))));
        }

        public LiveDynamicQuery<T> QueryFields(params string[] fields)
        {
            return new LiveDynamicQuery<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest,
                                           _condition, _queryFields.Concat(fields ?? throw new ArgumentNullException(nameof(fields))));
        }

        /// <summary>
        /// The returned object is built in the LiveDynamicQueryResult constructor, which also
        /// attaches itself as the object's query handler and registers with the connection.
        /// </summary>
        public R Select<R>(Expression<Func<T, R>> selector) where R : LiveDynamicObjectBase
        {
            return new LiveDynamicQueryResult<T, R>(_connection, _serviceName, _adviseRequest, _unadviseRequest,
                                             _condition, _queryFields, selector ?? throw new ArgumentNullException(nameof(selector)))
                   .Result;
        }
    }
}
