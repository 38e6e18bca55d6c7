/*
 * Combines single-parameter boolean expression trees into one lambda, joining the bodies with a
 * short-circuit AND or OR. Each combiner rewrites the second lambda's parameter into the first
 * lambda's parameter using ExpressionReplacementVisitor, so the result refers to one parameter
 * only. And and Or accept nulls and return the other operand. Combine requires both predicates and
 * checks them through CheckPredicate first.
 */
using System;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    public static class PredicateUtils
    {
        public static Expression<Func<T, bool>> And<T>(
            this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            // If both are null the result is null, and if one is null the other is returned
            // unchanged. A null starting value can therefore be folded with And.
            if (left is null && right is null)
                return null;

            if (left is null)
                return right;

            if (right is null)
                return left;

            Expression first = left.Body;
            Expression second = right.Body;

            var firstParam = left.Parameters[0];
            var secondParam = right.Parameters[0];

            // Without this rewrite, the second body would still refer to its own parameter, which
            // is not in scope in the new lambda, and compiling the lambda would fail. For example,
            // x => x.A and y => y.B become x => x.A && x.B.
            second = ExpressionReplacementVisitor.Replace(second, secondParam, firstParam);

            var result = Expression.Lambda<Func<T, bool>>(Expression.AndAlso(first, second), left.Parameters);

            return result;
        }

        /// <summary>
        /// It follows the same null rules as And, but it is not an extension method, so it must be
        /// called as PredicateUtils.Or(a, b).
        /// </summary>
        public static Expression<Func<T, bool>> Or<T>(
            Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            if (left is null && right is null)
                return null;

            if (left is null)
                return right;

            if (right is null)
                return left;

            Expression first = left.Body;
            Expression second = right.Body;

            var firstParam = left.Parameters[0];
            var secondParam = right.Parameters[0];

            second = ExpressionReplacementVisitor.Replace(second, secondParam, firstParam);

            var result = Expression.Lambda<Func<T, bool>>(Expression.OrElse(first, second), left.Parameters);

            return result;
        }

        public static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> predicate1, Expression<Func<T, bool>> predicate2)
        {
            CheckPredicate(predicate1, nameof(predicate1));
            CheckPredicate(predicate2, nameof(predicate2));

            Expression first = predicate1.Body;
            Expression second = predicate2.Body;

            var predicateParam = predicate2.Parameters[0];
            var predicate1Param = predicate1.Parameters[0];

            if (predicateParam is null)
                throw new NullReferenceException("Error combining predicates: null parameter value for predicate2.");

            if (predicate1Param is null)
                throw new NullReferenceException("Error combining predicates: null parameter value for predicate1.");

            // The result reuses predicate1's parameter list, so both bodies now bind to that
            // single parameter.
            second = ExpressionReplacementVisitor.Replace(second, predicateParam, predicate1Param);

            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(first, second), predicate1.Parameters);
        }

        /// <summary>
        /// Errors are reported under paramName, or under "predicate" when no name is given. The
        /// input is returned unchanged, so the method can be used inline.
        /// </summary>
        public static Expression<Func<T, bool>> CheckPredicate<T>(Expression<Func<T, bool>> predicate, string paramName = null)
        {
            string name = paramName ?? nameof(predicate);
            // The null check throws ArgumentNullException before Parameters is read. Any parameter
            // count other than one throws ArgumentException.
            if ((predicate ?? throw new ArgumentNullException(name)).Parameters.Count != 1)
                throw new ArgumentException("Invalid Where condition " + name + ": only one parameter can be accepted.", name);

            return predicate;
        }
    }
}
