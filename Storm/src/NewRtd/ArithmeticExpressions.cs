/*
 * Turns lambdas written over the placeholder Number type into compiled delegates over a concrete
 * T. Each overload runs a fresh Visitor<T> over the tree, casts the rebuilt lambda to the matching
 * delegate shape and compiles it.
 */
using System;
using System.Linq.Expressions;

namespace Storm.NewRtd
{
    internal static class ArithmeticExpressions
    {
        public static Func<T, T, bool> FromExpression<T>(Expression<Func<Number, Number, bool>> exp)
        {
            var visitor = new Visitor<T>();

            // The cast holds because Visitor lets Expression.Lambda infer the delegate type from
            // the new parameters and body. For example, (Number a, Number b) => a > b with T =
            // double becomes Func<double, double, bool>.
            return ((Expression<Func<T, T, bool>>)visitor.Visit(exp)).Compile();
        }

        public static Func<T, T, T> FromExpression<T>(Expression<Func<Number, Number, Number>> exp)
        {
            var visitor = new Visitor<T>();

            return ((Expression<Func<T, T, T>>)visitor.Visit(exp)).Compile();
        }

        public static Func<T, T, DateTime, DateTime, DateTime, T> FromExpression<T>(
            Expression<Func<Number, Number, DateTime, DateTime, DateTime, Number>> exp)
        {
            var visitor = new Visitor<T>();

            return ((Expression<Func<T, T, DateTime, DateTime, DateTime, T>>)visitor.Visit(exp)).Compile();
        }

        public static Func<T, T1, T> FromExpression<T, T1>(
            Expression<Func<Number, T1, Number>> exp)
        {
            // Only Number positions become T, so the T1 parameter keeps its type.
            var visitor = new Visitor<T>();

            return ((Expression<Func<T, T1, T>>)visitor.Visit(exp)).Compile();
        }
    }
}
