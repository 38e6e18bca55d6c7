/*
 * Rewrites a lambda whose Number parameters, conversions and operators stand for arithmetic on
 * ResultType into the same lambda over ResultType. Each node is rebuilt from its visited children,
 * so the expression factories resolve types and operators afresh.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Storm.NewRtd
{
    internal class Visitor<ResultType> : ExpressionVisitor
    {
        /// <summary>
        /// Keyed by parameter name, so the lambda's parameter list and every use in the body share
        /// one ParameterExpression. With separate objects, compiling would fail on an undefined
        /// variable.
        /// </summary>
        private readonly Dictionary<string, ParameterExpression> _parameters =
            new Dictionary<string, ParameterExpression>();

        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            // Parameters are visited first so the body reuses the replacements cached here. Lambda
            // gets no delegate type and infers it.
            var parameters = VisitAndConvert(node.Parameters, string.Empty);

            return Expression.Lambda(VisitAndConvert(node.Body, string.Empty), parameters);
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            if (_parameters.TryGetValue(node.Name, out var parameter))
            {
                return parameter;
            }

            if (node.Type == typeof(Number))
            {
                var p = Expression.Parameter(typeof(ResultType), node.Name);

                _parameters[node.Name] = p;

                return p;
            }

            // Non-Number parameters, such as DateTime ones, keep their original node, so identity
            // is preserved without caching.
            return node;
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            var left = Visit(node.Left);
            var right = Visit(node.Right);

            // No method is passed, so the operator is looked up on the new operand types. For
            // example, Number + Number becomes plain double addition when ResultType is double.
            return Expression.MakeBinary(node.NodeType, left, right);
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            // Only conversions to Number are retargeted, which covers the implicit int, long and
            // double literals.
            if (node.NodeType == ExpressionType.Convert && node.Type == typeof(Number))
            {
                return Expression.Convert(Visit(node.Operand), typeof(ResultType));
            }

            return Expression.MakeUnary(node.NodeType, Visit(node.Operand), node.Type);
        }

        protected override Expression VisitConditional(ConditionalExpression node)
        {
            // Condition infers its type from the rewritten branches, so Number branches come out
            // as ResultType.
            return Expression.Condition(
                Visit(node.Test),
                Visit(node.IfTrue),
                Visit(node.IfFalse));
        }
    }
}
