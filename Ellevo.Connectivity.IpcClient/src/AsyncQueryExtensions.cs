using System;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    public static class AsyncQueryExtensions
    {
        /// <summary>
        /// Adds a strongly-typed condition predicate to an instance of
        /// <see cref="IAsyncQuery{T}"/> whose condition is not yet established.
        /// </summary>
        /// <typeparam name="T">The strongly-typedrecord type of the query.</typeparam>
        /// <param name="query">The instance of <see cref="IAsyncQuery{T}"/> to
        /// add the conditional predicate to.</param>
        /// <param name="predicate">The conditional predicate.</param>
        /// <returns>A new instance of <see cref="IAsyncQuery{T}"/> with the
        /// conditional predicate applied.</returns>
        /// <exception cref="ArgumentNullException">Parameter
        /// <paramref name="query"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Parameter
        /// <paramref name="query"/> does not implement either
        /// <see cref="AsyncQuery{T}"/> or
        /// <see cref="AsyncQueryWithPredicateCondition{T}"/>.</exception>
        public static IAsyncQuery<T> Where<T>(this IAsyncQuery<T> query, Expression<Func<T, bool>> predicate)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            if (query is AsyncQuery<T> asyncQuery)
            {
                return asyncQuery.Where(predicate);
            }
            if (query is AsyncQueryWithPredicateCondition<T> conditionedQuery)
            {
                return conditionedQuery.Where(predicate);
            }
            throw new InvalidOperationException("Unable to apply conditional predicate expression to " + query.GetType().Name + ".");
        }

        /// <summary>
        /// Adds a custom condition string to an instance of
        /// <see cref="IAsyncQuery{T}"/> whose condition is not yet established.
        /// </summary>
        /// <typeparam name="T">The strongly-typed record type of the query.</typeparam>
        /// <param name="query">The instance of <see cref="IAsyncQuery{T}"/>
        /// to add the custom condition string to.</param>
        /// <param name="condition">The custom condition string.</param>
        /// <returns>A new instance of <see cref="IAsyncQuery{T}"/> with the
        /// custom condition applied.</returns>
        /// <exception cref="ArgumentNullException">Parameter
        /// <paramref name="query"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Parameter
        /// <paramref name="query"/> does not implement either
        /// <see cref="AsyncQuery{T}"/> or
        /// <see cref="AsyncQueryWithCustomCondition{T}"/>.</exception>
        public static IAsyncQuery<T> Where<T>(this IAsyncQuery<T> query, string condition)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            if (query is AsyncQuery<T> asyncQuery)
            {
                return asyncQuery.Where(condition);
            }
            if (query is AsyncQueryWithCustomCondition<T> conditionedQuery)
            {
                return conditionedQuery.Where(condition);
            }
            throw new InvalidOperationException("Unable to apply conditional string to " + query.GetType().Name + ".");
        }
    }
}
