using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    public partial struct AwaitableQueryWithPredicateCondition<T>
    {
        #region Transitional stuff : Conditions

        /// <summary>
        ///     Applies a literal condition to the query, combining it with
        ///     the conditions that might already exist.
        /// </summary>
        /// <param name="condition">A literal condition, exactly what to put after "where" in a SQL statement.</param>
        /// <returns>
        ///     An awaitable query with a literal condition applied to it.
        /// </returns>
        public AwaitableQueryWithCustomCondition<T> Where(string condition)
        {
            string thisCondition = QueryUtilities.ExpressionToConditionString(_predicate, null);
            if (string.IsNullOrEmpty(thisCondition))
            {
                return new AwaitableQueryWithCustomCondition<T>(
                    this._connection,
                    this._serviceName,
                    this._requestName,
                    condition,
                    this._fieldsOverride,
                    this._dataBlock,
                    this._queryVersion,
                    this._cancellationToken);
            }
            if (string.IsNullOrEmpty(condition))
            {
                return new AwaitableQueryWithCustomCondition<T>(
                    this._connection,
                    this._serviceName,
                    this._requestName,
                    thisCondition,
                    this._fieldsOverride,
                    this._dataBlock,
                    this._queryVersion,
                    this._cancellationToken);
            }

            string newCondition = thisCondition + "," + condition;
            return new AwaitableQueryWithCustomCondition<T>(
                this._connection,
                this._serviceName,
                this._requestName,
                newCondition,
                this._fieldsOverride,
                this._dataBlock,
                this._queryVersion,
                this._cancellationToken);
        }
        #endregion
    }
}
