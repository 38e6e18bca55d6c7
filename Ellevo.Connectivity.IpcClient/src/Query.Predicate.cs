using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    ///     A full-fledged condition object for a given contract definition
    ///     with awaiting capabilities, backed by a predicate.
    /// </summary>
    public partial struct AwaitableQueryWithPredicateCondition<T>
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _requestName;
        private readonly string _fieldsOverride;
        private readonly Expression<Func<T, bool>> _predicate;
        private readonly FieldValue[,] _dataBlock;
        private readonly int? _queryVersion;
        private readonly CancellationToken _cancellationToken;

        internal AwaitableQueryWithPredicateCondition(
            IAsyncServerConnection connection, 
            string serviceName, 
            string requestName,
            Expression<Func<T, bool>> predicate,
            string fieldsOverride = null,
            FieldValue[,] dataBlock = null,
            int? queryVersion = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _serviceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
            _requestName = requestName ?? throw new ArgumentNullException(nameof(requestName));

            _predicate = predicate;
            _fieldsOverride = fieldsOverride;
            _dataBlock = dataBlock;
            _queryVersion = queryVersion;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        ///     Specifying how many versions the server should send data of.
        /// </summary>
        public AwaitableQueryWithPredicateCondition<T> QueryVersion(int? version)
        {
            if (version == null)
                return this;

            return new AwaitableQueryWithPredicateCondition<T>(
                this._connection,
                this._serviceName,
                this._requestName,
                this._predicate,
                this._fieldsOverride,
                this._dataBlock,
                version,
                this._cancellationToken);
        }

        /// <summary>
        ///     Specifies which fields will be sent by the client. Optimizes server-side.
        /// </summary>
        public AwaitableQueryWithPredicateCondition<T> OverrideSendFields<R>(Expression<Func<T, R>> selector)
        {
            if (selector == null)
                throw new ArgumentNullException(nameof(selector));

            if (_fieldsOverride != null)
                throw new Exception("Fields already overriden.");

            var usedFields = QueryUtilities.GetUsedFields(selector);
            string fieldsQueryString = QueryUtilities.CreateFieldsQueryString(usedFields);

            return OverrideSendFields(fieldsQueryString);
        }

        /// <summary>
        ///     Specifies which fields will be sent by the client. Optimizes server-side.
        /// </summary>
        public AwaitableQueryWithPredicateCondition<T> OverrideSendFields(string fieldsOverride)
        {
            if (fieldsOverride == null)
                throw new ArgumentNullException(nameof(fieldsOverride));

            if (_fieldsOverride != null)
                throw new Exception("Fields already overriden.");

            return new AwaitableQueryWithPredicateCondition<T>(
                this._connection,
                this._serviceName,
                this._requestName,
                this._predicate,
                fieldsOverride,
                this._dataBlock,
                this._queryVersion,
                this._cancellationToken);
        }
        
        /// <summary>
        ///     Specifies a lookup data block to be sent with the query.
        /// </summary>
        /// <param name="dataBlock">The set of key-value tuples to send.</param>
        /// <returns>The query, with a data set attached.</returns>
        public AwaitableQueryWithPredicateCondition<T> WithDataBlock(FieldValue[,] dataBlock)
        {
            if (_dataBlock != null)
                throw new Exception("Already have a data block.");

            return new AwaitableQueryWithPredicateCondition<T>(
                this._connection,
                this._serviceName,
                this._requestName,
                this._predicate,
                this._fieldsOverride,
                dataBlock,
                this._queryVersion,
                this._cancellationToken);
        }

        /// <summary>
        ///     Applies a condition predicate to the query. Combines the expression
        ///     with conditions that might already exist.
        /// </summary>
        /// <param name="predicate">The predicate to apply.</param>
        /// <returns>
        ///     An awaitable query with a condition predicate applied to it.
        /// </returns>
        public AwaitableQueryWithPredicateCondition<T> Where(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            if (predicate.Parameters.Count != 1)
                throw new ArgumentException("Invalid predicate expression.", nameof(predicate));

            if (this._predicate == null)
            {
                return new AwaitableQueryWithPredicateCondition<T>(
                    this._connection,
                    this._serviceName,
                    this._requestName,
                    predicate,
                    this._fieldsOverride,
                    this._dataBlock,
                    this._queryVersion,
                    this._cancellationToken);
            }
            
            var lhs = this._predicate.Body;
            var rhs = predicate.Body;

            var lhx = predicate.Parameters[0];
            var rhx = this._predicate.Parameters[0];

            if (lhx == null || rhx == null)
                throw new NullReferenceException("Invalid parameter(s) in predicate combine operation.");

            rhs = ExpressionReplacementVisitor.Replace(rhs, lhx, rhx);

            var newPredicate = Expression.Lambda<Func<T, bool>>(Expression.AndAlso(lhs, rhs), this._predicate.Parameters);
            return new AwaitableQueryWithPredicateCondition<T>(
                this._connection,
                this._serviceName,
                this._requestName,
                newPredicate,
                this._fieldsOverride,
                this._dataBlock,
                this._queryVersion,
                this._cancellationToken);
        }

        /// <summary>
        ///     Adds a cancellation token to the query.
        /// </summary>
        public AwaitableQueryWithPredicateCondition<T> WithCancellation(CancellationToken cancellationToken)
        {
            if (!this._cancellationToken.Equals(default(CancellationToken)))
                throw new Exception("Cancellation token is already specified.");

            return new AwaitableQueryWithPredicateCondition<T>(
                this._connection,
                this._serviceName,
                this._requestName,
                this._predicate,
                this._fieldsOverride,
                this._dataBlock,
                this._queryVersion,
                cancellationToken);
        }

        /// <summary>
        /// Gets the conditions as a string.
        /// </summary>
        /// <returns>Conditions as a string.</returns>
        public string GetConditionString()
        {
            return QueryUtilities.ExpressionToConditionString(_predicate, _queryVersion);
        }

        /// <summary>
        ///     Sends the query request out to the server and awaits the response,
        ///     with the found data after applying a selector.
        /// </summary>
        /// <typeparam name="R">The desired item type in the result collection.</typeparam>
        /// <param name="selector">The selector predicate to map the data over to a different type.</param>
        /// <param name="cancellationToken">A cancellation token override to use for the query.</param>
        /// <returns>The queried data as a typed collection, or a task throwing a timeout exception.</returns>
        public Task<IEnumerable<R>> Select<R>(Expression<Func<T, R>> selector, CancellationToken? cancellationToken = null)
        {
            return AwaitableQuery<T>.MakeTask<R>(
                this._connection, 
                this._serviceName,
                this._requestName,
                GetConditionString() ?? string.Empty,
                selector,
                this._dataBlock,
                this._fieldsOverride,
                cancellationToken ?? this._cancellationToken);
        }
    }
}
