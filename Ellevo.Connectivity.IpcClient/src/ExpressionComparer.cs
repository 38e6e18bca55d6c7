/*
 * Compares LINQ expression trees by structure and hashes them to match, so trees can be used as
 * keys. Equals starts an empty parameter map and walks both trees in step. Each lambda binds its
 * parameters to the other tree's parameters by position for the length of its body, so parameters
 * match by binding, not by name or identity. Node kinds the switch does not list compare as
 * unequal. GetHashCode runs a fresh visitor that folds node kinds (rotated by visit order), node
 * types, constant values and referenced members into one int.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
    public class ExpressionComparer : IEqualityComparer<Expression>
    {
        /// <summary>
        /// Holds no state of its own, so one shared instance is enough: each Equals call builds its
        /// own parameter map and each hash uses a new visitor.
        /// </summary>
        public static ExpressionComparer Instance { get; } = new ExpressionComparer();

        /// <summary>
        /// Trees that differ only in parameter names are equal: (int a) =&gt; a + 1 and (int b)
        /// =&gt; b + 1 bind a to b, and the Add bodies then match on the parameter pair and on the
        /// constant 1.
        /// </summary>
        public bool Equals(Expression x, Expression y)
        {
            return Equals(x, y, new Dictionary<ParameterExpression, ParameterExpression>());
        }

        public int GetHashCode(Expression obj)
        {
            // Parameters add only their kind and type to the hash, so the two lambdas in the
            // example above hash alike.
            return ExpressionHashComputer.Compute(obj);
        }

        /// <summary>
        /// Recursive core; parameterMap maps the lambda parameters of x now in scope to their
        /// counterparts in y, and is shared and changed across the whole walk.
        /// </summary>
        private static bool Equals(Expression x, Expression y, Dictionary<ParameterExpression, ParameterExpression> parameterMap)
        {
            // Two nulls are equal, which also covers optional children such as an absent
            // Conversion, Object or instance Expression.
            if (x == null) return y == null;
            if (y == null) return false;
            // Kind and static type must both match before the casts below; equal kinds mean both
            // nodes have the same node class.
            if (x.NodeType != y.NodeType) return false;
            if (x.Type != y.Type) return false;

            switch (x.NodeType)
            {
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.ArrayIndex:
                case ExpressionType.Coalesce:
                case ExpressionType.Divide:
                case ExpressionType.Equal:
                case ExpressionType.ExclusiveOr:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LeftShift:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.Modulo:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.NotEqual:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.Power:
                case ExpressionType.RightShift:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    // For plain operators Method and the coalesce Conversion lambda are null on
                    // both sides, and the null rule lets them pass.
                    var binX = (BinaryExpression)x;
                    var binY = (BinaryExpression)y;
                    return Equals(binX.Conversion, binY.Conversion, parameterMap)
                        && binX.Method == binY.Method
                        && Equals(binX.Left, binY.Left, parameterMap)
                        && Equals(binX.Right, binY.Right, parameterMap)
                        && binX.IsLifted == binY.IsLifted
                        && binX.IsLiftedToNull == binY.IsLiftedToNull;

                case ExpressionType.Conditional:
                    var conX = (ConditionalExpression)x;
                    var conY = (ConditionalExpression)y;
                    return Equals(conX.Test, conY.Test, parameterMap)
                        && Equals(conX.IfTrue, conY.IfTrue, parameterMap)
                        && Equals(conX.IfFalse, conY.IfFalse, parameterMap);

                // Default has no children, so kind and Type decide: default(int) equals
                // default(int).
                case ExpressionType.Default:
                    return true;
                case ExpressionType.ListInit:
                    var listX = (ListInitExpression)x;
                    var listY = (ListInitExpression)y;
                    // Counts are checked before Zip because Zip stops at the shorter sequence and
                    // would otherwise accept a matching prefix.
                    return Equals(listX.NewExpression, listY.NewExpression, parameterMap)
                        && listX.Initializers.Count == listY.Initializers.Count
                        && System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(listX.Initializers, listY.Initializers, (p, q) => p.AddMethod == q.AddMethod
                            && p.Arguments.Count == q.Arguments.Count
                            && System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(p.Arguments, q.Arguments, (g, h) => Equals(g, h, parameterMap)), d => d)), d => d);

                case ExpressionType.New:
                    var newX = (NewExpression)x;
                    var newY = (NewExpression)y;
                    // Arguments are compared pairwise after the count check; the created type was
                    // already matched through Type.
                    if (newX.Arguments.Count == newY.Arguments.Count)
                        return System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(newX.Arguments, newY.Arguments, (p, q) => Equals(p, q, parameterMap)), d => d);
                    else
                        return false;

                case ExpressionType.MemberInit:
                    var memberInitX = (MemberInitExpression)x;
                    var memberInitY = (MemberInitExpression)y;
                    // Object initializers need an equal constructor call and bindings that match
                    // one by one, in order.
                    if (Equals(memberInitX.NewExpression, memberInitY.NewExpression, parameterMap)
                        && memberInitX.Bindings.Count == memberInitY.Bindings.Count)
                        return System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(memberInitX.Bindings, memberInitY.Bindings, (p, q) => Equals(p, q, parameterMap)), d => d);
                    else
                        return false;

                case ExpressionType.MemberAccess:
                    var memberExpressionX = (MemberExpression)x;
                    var memberExpressionY = (MemberExpression)y;
                    // Expression is null for a static member, so two accesses to the same static
                    // member are equal through the null rule.
                    return memberExpressionX.Member == memberExpressionY.Member
                        && Equals(memberExpressionX.Expression, memberExpressionY.Expression, parameterMap);

                case ExpressionType.Lambda:
                    var lambdaX = (LambdaExpression)x;
                    var lambdaY = (LambdaExpression)y;

                    // The signature must match before any parameters are bound; the delegate type
                    // itself was already checked through Type.
                    if (lambdaX.ReturnType != lambdaY.ReturnType
                        || lambdaX.TailCall != lambdaY.TailCall
                        || lambdaX.Parameters.Count != lambdaY.Parameters.Count)
                        return false;

                    for (int i = 0; i < lambdaX.Parameters.Count; i++)
                    {
                        // Parameter names are never compared; only position, by-ref flag and type.
                        var paramX = lambdaX.Parameters[i];
                        var paramY = lambdaY.Parameters[i];

                        if (paramX == null && paramY == null)
                            continue;
                        else if (paramX == null || paramY == null)
                            return false;
                        else if (lambdaX.Parameters[i].IsByRef != lambdaY.Parameters[i].IsByRef)
                            return false;
                        else if (lambdaX.Parameters[i].Type != lambdaY.Parameters[i].Type)
                            return false;
                    }

                    // Binds each x parameter to the y parameter at the same position, so Parameter
                    // nodes in the bodies resolve through the map.
                    for (int i = 0; i < lambdaX.Parameters.Count; i++)
                        parameterMap.Add(lambdaX.Parameters[i], lambdaY.Parameters[i]);

                    var result = Equals(lambdaX.Body, lambdaY.Body, parameterMap);

                    if (!result)
                        return false;

                    // The bindings are removed after the body, so they apply only inside this
                    // lambda.
                    for (int i = 0; i < lambdaX.Parameters.Count; i++)
                        parameterMap.Remove(lambdaX.Parameters[i]);

                    return true;

                case ExpressionType.Parameter:
                    var paramterExpressionX = (ParameterExpression)x;
                    var paramterExpressionY = (ParameterExpression)y;

                    // A parameter matches only the counterpart its enclosing lambda bound it to.
                    // One not bound by a lambda met on the way down never matches, even against
                    // the same instance.
                    if (parameterMap.TryGetValue(paramterExpressionX, out var value) && value == paramterExpressionY)
                        return true;

                    return false;

                case ExpressionType.Call:
                    var methodCallX = (MethodCallExpression)x;
                    var methodCallY = (MethodCallExpression)y;
                    // Object is null for static methods and then matches through the null rule;
                    // arguments are compared only after method, target and count agree.
                    if (methodCallX.Method == methodCallY.Method
                        && Equals(methodCallX.Object, methodCallY.Object, parameterMap)
                        && methodCallX.Arguments.Count == methodCallY.Arguments.Count)
                        return System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(methodCallX.Arguments, methodCallY.Arguments, (p, q) => Equals(p, q, parameterMap)), d => d);
                    else
                        return false;

                case ExpressionType.Index:
                    var indexX = (IndexExpression)x;
                    var indexY = (IndexExpression)y;
                    // Indexer is the indexed property, or null for array access; the arguments are
                    // the index values, compared pairwise.
                    if (Equals(indexX.Object, indexY.Object, parameterMap)
                        && indexX.Indexer == indexY.Indexer
                        && indexX.Arguments.Count == indexY.Arguments.Count)
                        return System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(indexX.Arguments, indexY.Arguments, (p, q) => Equals(p, q, parameterMap)), d => d);
                    else
                        return false;

                case ExpressionType.Constant:
                    var constantX = (ConstantExpression)x;
                    var constantY = (ConstantExpression)y;
                    // object.Equals uses the value's own Equals, so a boxed 5 equals a boxed 5.
                    // Reference types without an override, such as closure objects, match only
                    // when they are the same instance.
                    return object.Equals(constantX.Value, constantY.Value);

                case ExpressionType.ArrayLength:
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                case ExpressionType.Not:
                case ExpressionType.OnesComplement:
                case ExpressionType.Quote:
                case ExpressionType.TypeAs:
                case ExpressionType.UnaryPlus:
                    var unaryX = (UnaryExpression)x;
                    var unaryY = (UnaryExpression)y;
                    // Method is set only for user-defined operators; the target type of Convert or
                    // TypeAs was already checked through Type.
                    return unaryX.Method == unaryY.Method
                        && Equals(unaryX.Operand, unaryY.Operand, parameterMap);

                case ExpressionType.TypeIs:
                    var typeIsX = (TypeBinaryExpression)x;
                    var typeIsY = (TypeBinaryExpression)y;
                    // The tested type must be the same Type object, and so must the tested
                    // operand.
                    return typeIsX.TypeOperand == typeIsY.TypeOperand
                        && Equals(typeIsX.Expression, typeIsY.Expression, parameterMap);

                case ExpressionType.Invoke:
                    var invokeX = (InvocationExpression)x;
                    var invokeY = (InvocationExpression)y;
                    // The invoked delegate expression is compared first, then the arguments
                    // pairwise.
                    if (Equals(invokeX.Expression, invokeY.Expression, parameterMap)
                        && invokeX.Arguments.Count == invokeY.Arguments.Count)
                        return System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(invokeX.Arguments, invokeY.Arguments, (p, q) => Equals(p, q, parameterMap)), d => d);
                    else
                        return false;

                case ExpressionType.NewArrayInit:
                case ExpressionType.NewArrayBounds:
                    var arrayX = (NewArrayExpression)x;
                    var arrayY = (NewArrayExpression)y;
                    // NewArrayBounds holds dimension sizes and NewArrayInit holds elements; both
                    // compare pairwise, and the element type is covered by the earlier Type check.
                    if (arrayX.Expressions.Count == arrayY.Expressions.Count)
                        return System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(arrayX.Expressions, arrayY.Expressions, (p, q) => Equals(p, q, parameterMap)), d => d);
                    else
                        return false;

                default:
                    // Kinds not listed, such as blocks, assignments and loops, compare as unequal
                    // even when x and y are the same instance.
                    return false;
            }
        }

        /// <summary>
        /// Compares object-initializer bindings; member and binding kind must match before the
        /// casts below.
        /// </summary>
        private static bool Equals(MemberBinding p, MemberBinding q, Dictionary<ParameterExpression, ParameterExpression> parameterMap)
        {
            if (p.Member != q.Member || p.BindingType != q.BindingType)
                return false;

            switch (p.BindingType)
            {
                case MemberBindingType.Assignment:
                    var assignmentP = (MemberAssignment)p;
                    var assignmentQ = (MemberAssignment)q;
                    return Equals(assignmentP.Expression, assignmentQ.Expression, parameterMap);

                // Each collection initializer needs the same Add method and arguments that are
                // equal pairwise, in order.
                case MemberBindingType.ListBinding:
                    var list1 = ((MemberListBinding)p).Initializers;
                    var list2 = ((MemberListBinding)q).Initializers;
                    if (list1.Count != list2.Count)
                        return false;
                    for (int i = 0; i < list1.Count; i++)
                    {
                        if (list1[i].AddMethod != list2[i].AddMethod)
                            return false;
                        var args1 = list1[i].Arguments;
                        var args2 = list2[i].Arguments;
                        if (args1.Count != args2.Count)
                            return false;
                        for (int j = 0; j < args1.Count; j++)
                            if (!Equals(args1[j], args2[j], parameterMap))
                                return false;
                    }
                    return true;

                // Nested member bindings recurse through this overload, element by element.
                case MemberBindingType.MemberBinding:
                    var bindings1 = ((MemberMemberBinding)p).Bindings;
                    var bindings2 = ((MemberMemberBinding)q).Bindings;
                    if (bindings1.Count != bindings2.Count)
                        return false;
                    for (int i = 0; i < bindings1.Count; i++)
                        if (!Equals(bindings1[i], bindings2[i], parameterMap))
                            return false;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gathers the hash while ExpressionVisitor walks the whole tree; a new instance per
        /// Compute keeps _hash and _count from carrying over between calls.
        /// </summary>
        private sealed class ExpressionHashComputer : ExpressionVisitor
        {
            private int _hash;
            /// <summary>
            /// Numbers the nodes in visit order and picks each node's rotation.
            /// </summary>
            private int _count;

            public static int Compute(Expression ex)
            {
                var computer = new ExpressionHashComputer();
                computer.Visit(ex);
                // For a null expression Visit returns at once and the result is 0.
                return computer._hash;
            }

            public override Expression Visit(Expression node)
            {
                if (node == null) return null;

                // Rotates the node kind left by its visit index mod 32, so the same kinds in a
                // different order usually hash differently. For example, Lambda (18) as the third
                // node (index 2) adds 72. At index 0 the right shift by 32 becomes a shift by 0 in
                // C#, leaving the plain value.
                int temp = _count++ % 32;
                _hash ^= ((int)node.NodeType << temp) | ((int)node.NodeType >> (32 - temp));
                _hash ^= node.Type.GetHashCode();

                // Calling base keeps the walk going into child nodes; none of the overrides
                // replace a node, so the tree is only read.
                return base.Visit(node);
            }

            protected override Expression VisitMember(MemberExpression node)
            {
                HashMember(node.Member);

                return base.VisitMember(node);
            }

            protected override MemberAssignment VisitMemberAssignment(MemberAssignment node)
            {
                _hash ^= (int)node.BindingType;   // hash by binding type
                HashMember(node.Member);   // hash by assigned member, in addition to node expression

                return base.VisitMemberAssignment(node);
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                // A null constant adds nothing beyond its kind and type.
                if (node.Value != null)
                    _hash ^= node.Value.GetHashCode();
                return base.VisitConstant(node);
            }

            protected override MemberBinding VisitMemberBinding(MemberBinding node)
            {
                HashMember(node.Member);

                return base.VisitMemberBinding(node);
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                // Calls that differ only in the method called get different hashes.
                HashMember(node.Method);

                return base.VisitMethodCall(node);
            }

            protected override Expression VisitNew(NewExpression node)
            {
                // Constructor is null for a parameterless new of a value type; HashMember skips
                // null.
                HashMember(node.Constructor);

                return base.VisitNew(node);
            }

            private void HashMember(MemberInfo member)
            {
                if (member != null)
                    _hash ^= member.GetHashCode();
            }
        }
    }
}
