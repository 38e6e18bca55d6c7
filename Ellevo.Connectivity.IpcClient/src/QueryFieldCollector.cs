/*
 * Walks a select expression and collects the distinct field names it reads from the lambda
 * parameter, which callers then enumerate. Fields declared on T or its base types are mapped
 * through FieldMap<T>.GetFieldName, and calls to the generic dynamic-field method add their second
 * argument, computed as a string. A path of the nodes being visited lets VisitParameter reject any
 * other use of the parameter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
    internal class QueryFieldCollector<T> : ExpressionVisitor, IEnumerable<string>
    {
        private HashSet<string> _fields = new HashSet<string>();
        private readonly List<Expression> _path = new List<Expression>();

        public override Expression Visit(Expression node)
        {
            // While the children of this node are visited it stays on the path, so VisitParameter
            // finds its parent at the entry before last; popping it afterwards keeps the path
            // matched to the current depth.
            _path.Add(node);
            var result = base.Visit(node);
            _path.RemoveAt(_path.Count - 1);
            return result;
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            var field = node.Member as FieldInfo;
            if (field != null && field.DeclaringType.IsAssignableFrom(typeof(T)))
            {
                var fieldName = FieldMap<T>.GetFieldName(field);
                // Fields that FieldMap gives no name for are skipped.
                if (fieldName != null)
                    _fields.Add(fieldName); // Storing the member name
            }
            return base.VisitMember(node);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var info = node.Method;
            if (!info.IsGenericMethod || info.GetGenericMethodDefinition() != InternalReflectedData.DynamicFieldMethod)
                return base.VisitMethodCall(node);
            var obj = node.Arguments[0] as ParameterExpression;
            if (obj == null) // First argument of the function should be our query variable (lambda param)
                return base.VisitMethodCall(node);
            var exp = node.Arguments[1]; // Second argument is the expression for the field that should be used
            _fields.Add(QueryUtilities.ComputeExpressionValue<string>(exp)); // Storing the field name
            // Returning without visiting the arguments keeps the parameter in argument 0 from
            // reaching VisitParameter, which would throw because its parent is a method call.
            return node;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // The parameter is only allowed inside a field access or as the lambda's own parameter
            var par = _path.Count < 2 ? null : _path[_path.Count - 2];
            // For x => x.Name the parent is a member access and passes; for x => Foo(x) the parent
            // is a call, so it throws.
            if (par == null || par.NodeType != ExpressionType.MemberAccess && par.NodeType != ExpressionType.Lambda)
                throw new Exception(
                    "The only allowed use of the parameter in the select statement is in field access, which is not the case in the following expression: " +
                    node);
            return base.VisitParameter(node);
        }

        public IEnumerator<string> GetEnumerator()
        {
            // Being a set, each name appears once, in no guaranteed order.
            return _fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
