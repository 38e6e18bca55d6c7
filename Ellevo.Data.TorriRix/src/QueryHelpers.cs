using System;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    public static class QueryHelpers
    {
        /// <summary>
        /// Adds query condition to <paramref name="query"/> by applying <paramref name="predicate"/> to <paramref name="query"/> iif <paramref name="nullable"/> has a value.
        /// </summary>
        /// <typeparam name="T">Queried type.</typeparam>
        /// <typeparam name="N">Compared predicate type.</typeparam>
        /// <param name="query">Native query.</param>
        /// <param name="nullable">Value to be compared with the query condition.</param>
        /// <param name="predicate">Predicate used in the condition. It's required that operator '==' is used for comparing fields of type <typeparamref name="T"/> with parameter of type <typeparamref name="N"/>.</param>
        /// <returns>Query with the applied condition.</returns>
        public static LiveCollectionQueryWithPredicateCondition<T> AddConditionIfHasValue<T, N>(this LiveCollectionQueryWithPredicateCondition<T> query, N? nullable, Expression<Func<T, N, bool>> predicate) where T : new() where N : struct
        {
            if (!nullable.HasValue)
                return query;
            var body = new ExpressionSubstitute(predicate.Parameters[1], Expression.Constant(nullable.Value)).Visit(predicate.Body);
            var pred = Expression.Lambda<Func<T, bool>>(body, predicate.Parameters[0]);
            return query.Where(pred);
        }

        /// <summary>
        /// Adds query condition to <paramref name="query"/> by applying <paramref name="predicate"/> to <paramref name="query"/> iif <paramref name="obj"/> is not null.
        /// </summary>
        /// <typeparam name="T">Queried type.</typeparam>
        /// <typeparam name="C">Compared predicate type.</typeparam>
        /// <param name="query">Native query.</param>
        /// <param name="obj">Value to be compared with the query condition.</param>
        /// <param name="predicate">Predicate used in the condition. It's required that operator '==' is used for comparing fields of type <typeparamref name="T"/> with parameter of type <typeparamref name="C"/>.</param>
        /// <returns>Query with the applied condition.</returns>
        public static LiveCollectionQueryWithPredicateCondition<T> AddConditionIfNotNull<T, C>(this LiveCollectionQueryWithPredicateCondition<T> query, C obj, Expression<Func<T, C, bool>> predicate)
            where T : new()
            where C : class
        {
            if (obj == null)
                return query;
            var body = new ExpressionSubstitute(predicate.Parameters[1], Expression.Constant(obj)).Visit(predicate.Body);
            var pred = Expression.Lambda<Func<T, bool>>(body, predicate.Parameters[0]);
            return query.Where(pred);
        }

        /// <summary>
        /// Adds query condition to <paramref name="query"/> by applying <paramref name="predicate"/> to <paramref name="query"/> iif <paramref name="nullable"/> has a value.
        /// </summary>
        /// <typeparam name="T">Queried type.</typeparam>
        /// <typeparam name="N">Compared predicate type.</typeparam>
        /// <param name="query">Native query.</param>
        /// <param name="nullable">Value to be compared with the query condition.</param>
        /// <param name="predicate">Predicate used in the condition. It's required that operator '==' is used for comparing fields of type <typeparamref name="T"/> with parameter of type <typeparamref name="N"/>.</param>
        /// <returns>Query with the applied condition.</returns>
        public static LiveQuery<T> AddConditionIfHasValue<T, N>(this LiveQuery<T> query, N? nullable, Expression<Func<T, N, bool>> predicate) where T : new() where N : struct
        {
            if (!nullable.HasValue)
                return query;
            var body = new ExpressionSubstitute(predicate.Parameters[1], Expression.Constant(nullable.Value)).Visit(predicate.Body);
            var pred = Expression.Lambda<Func<T, bool>>(body, predicate.Parameters[0]);
            return query.Where(pred);
        }

        public static LiveQuery<T> AddConditionIfNotNull<T, C>(this LiveQuery<T> query, C obj, Expression<Func<T, C, bool>> predicate)
            where T : new()
            where C : class
        {
            if (obj == null)
                return query;
            var body = new ExpressionSubstitute(predicate.Parameters[1], Expression.Constant(obj)).Visit(predicate.Body);
            var pred = Expression.Lambda<Func<T, bool>>(body, predicate.Parameters[0]);
            return query.Where(pred);
        }
    }

    internal class ExpressionSubstitute : ExpressionVisitor
    {
        public readonly Expression _from;
        public readonly Expression _to;

        public ExpressionSubstitute(Expression from, Expression to)
        {
            _from = from;
            _to = to;
        }

        public override Expression Visit(Expression node)
        {
            return node == _from ? _to : base.Visit(node);
        }
    }
}
