using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Maps each field id a selector reads to the members of its result that are set from it, so an
    /// update of the field can be written into an existing result. A selector that returns the row
    /// itself maps each field to the row's own member.
    /// </summary>
    internal sealed class FieldToPropertyMapVisitor<T> : ExpressionVisitor
    {
        private readonly Type _resultType;

        public FieldToPropertyMapVisitor(Type resultType)
        {
            _resultType = resultType;
        }

        public Dictionary<string, List<MemberInfo>> Results { get; } = new Dictionary<string, List<MemberInfo>>();

        protected override Expression VisitLambda<TDelegate>(Expression<TDelegate> node)
        {
            if (!(node.Body is ParameterExpression))
            {
                foreach (var field in Collect(node.Body))
                    Map(field, null);
            }
            else if (_resultType == typeof(T))
            {
                foreach (var member in typeof(T).GetFields())
                {
                    var field = FieldMap<T>.GetFieldName(member);
                    if (field != null)
                        Map(field, member);
                }
            }

            return base.VisitLambda(node);
        }

        protected override Expression VisitMemberInit(MemberInitExpression node)
        {
            foreach (var binding in node.Bindings.OfType<MemberAssignment>())
                foreach (var field in Collect(binding.Expression))
                    Map(field, binding.Member);

            return base.VisitMemberInit(node);
        }

        protected override Expression VisitNew(NewExpression node)
        {
            if (node.Members != null)
            {
                for (var i = 0; i < node.Arguments.Count; i++)
                    foreach (var field in Collect(node.Arguments[i]))
                        Map(field, node.Members[i]);
            }

            return base.VisitNew(node);
        }

        private static IEnumerable<string> Collect(Expression expression)
        {
            var collector = new QueryFieldCollector<T>();
            collector.Visit(expression);
            return collector;
        }

        private void Map(string field, MemberInfo member)
        {
            if (!Results.TryGetValue(field, out var members))
                Results.Add(field, members = new List<MemberInfo>());
            if (member != null && !members.Contains(member))
                members.Add(member);
        }
    }
}
