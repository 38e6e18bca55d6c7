/*
 * Extension methods that refine a query held only as ILiveCollectionQuery<T>. Each one rejects a
 * null query with ArgumentNullException, then switches on the runtime type and forwards the call
 * to the matching concrete method. A runtime type that isn't listed for an operation gets an
 * InvalidOperationException naming that type. The ordering methods return the
 * LiveCollectionQuery<T, K> struct, which doesn't implement ILiveCollectionQuery<T>. After
 * ordering, only that struct's own methods, such as Max and Select, apply.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    public static class LiveCollectionQueryExtensions
    {
        /// <summary>
        /// Accepts only the plain query and the predicate-condition variant. A query that already
        /// carries a string condition throws here, so these extensions can't mix a predicate
        /// condition with a string condition.
        /// </summary>
        public static ILiveCollectionQuery<T> Where<T>(this ILiveCollectionQuery<T> query, System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            return (query ?? throw new ArgumentNullException(nameof(query))) switch
            {
                LiveCollectionQuery<T> lcq => lcq.Where(predicate),
                LiveCollectionQueryWithPredicateCondition<T> lcqwpc => lcqwpc.Where(predicate),
                _ => throw new InvalidOperationException("Unable to apply conditional predicate expression to " + query.GetType().Name + "."),
            };
        }
        /// <summary>
        /// Mirrors the predicate overload: the predicate-condition variant isn't accepted, so a
        /// string condition can't follow a predicate.
        /// </summary>
        public static ILiveCollectionQuery<T> Where<T>(this ILiveCollectionQuery<T> query, string condition)
        {
            return (query ?? throw new ArgumentNullException(nameof(query))) switch
            {
                LiveCollectionQuery<T> lcq => lcq.Where(condition),
                LiveCollectionQueryWithCustomCondition<T> lcqwcs => lcqwcs.Where(condition),
                _ => throw new InvalidOperationException("Unable to apply conditional string to " + query.GetType().Name + "."),
            };
        }
        /// <summary>
        /// Accepted by all three concrete query types, and the value is passed on without any check
        /// at this level.
        /// </summary>
        public static ILiveCollectionQuery<T> Max<T>(this ILiveCollectionQuery<T> query, int max)
        {
            return (query ?? throw new ArgumentNullException(nameof(query))) switch
            {
                LiveCollectionQuery<T> lcq => lcq.Max(max),
                LiveCollectionQueryWithPredicateCondition<T> lcqwpc => lcqwpc.Max(max),
                LiveCollectionQueryWithCustomCondition<T> lcqwcs => lcqwcs.Max(max),
                _ => throw new InvalidOperationException("Unable to apply maximum number of allowed items to " + query.GetType().Name + "."),
            };
        }
        /// <summary>
        /// Both ordering methods accept all three query types. K is inferred from the key
        /// expression, and the result leaves the ILiveCollectionQuery&lt;T&gt; chain.
        /// </summary>
        public static LiveCollectionQuery<T, K> OrderBy<T, K>(this ILiveCollectionQuery<T> query, System.Linq.Expressions.Expression<Func<T, K>> key)
        {
            return (query ?? throw new ArgumentNullException(nameof(query))) switch
            {
                LiveCollectionQuery<T> lcq => lcq.OrderBy(key),
                LiveCollectionQueryWithPredicateCondition<T> lcqwpc => lcqwpc.OrderBy(key),
                LiveCollectionQueryWithCustomCondition<T> lcqwcs => lcqwcs.OrderBy(key),
                _ => throw new InvalidOperationException("Unable to apply ordering key to " + query.GetType().Name + "."),
            };
        }
        public static LiveCollectionQuery<T, K> OrderByDescending<T, K>(this ILiveCollectionQuery<T> query, System.Linq.Expressions.Expression<Func<T, K>> key)
        {
            return (query ?? throw new ArgumentNullException(nameof(query))) switch
            {
                LiveCollectionQuery<T> lcq => lcq.OrderByDescending(key),
                LiveCollectionQueryWithPredicateCondition<T> lcqwpc => lcqwpc.OrderByDescending(key),
                LiveCollectionQueryWithCustomCondition<T> lcqwcs => lcqwcs.OrderByDescending(key),
                _ => throw new InvalidOperationException("Unable to apply ordering key (descending) to " + query.GetType().Name + "."),
            };
        }
    }
}
