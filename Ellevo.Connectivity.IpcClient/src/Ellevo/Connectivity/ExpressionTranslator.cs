/*
 * Turns an expression tree into a value of type T by routing each node kind to an overridable
 * method on a subclass. A private ExpressionVisitor does the dispatch. The protected Visit entry
 * point hands a node to it, and the framework picks the override for that node's kind. That
 * override calls the translator's matching method and stores the returned value in a shared field,
 * which Visit then reads back. None of the overrides walk a node's children, so a subclass
 * translates a subtree by calling Visit on the children it needs. Every node kind it does not
 * override throws NotImplementedException.
 */
using System;
using System.Linq.Expressions;

namespace Ellevo.Connectivity {

	internal abstract class ExpressionTranslator<T> {
		/// <summary>
		/// Created once in the constructor and reused by every Visit call on this translator,
		/// including nested calls made from inside the Visit* methods.
		/// </summary>
		private readonly ExpressionTranslatingVisitor _visitor;

		protected ExpressionTranslator() {
			_visitor = new ExpressionTranslatingVisitor(this);
		}

		void ObjectInvariants() {
		}

		/// <summary>
		/// ExpressionVisitor.Visit calls node.Accept, which selects the visitor override for the
		/// node kind; that override calls the matching Visit* method below and stores its result in
		/// TempResult. For example, with a + b, VisitBinary may call Visit(node.Left) and
		/// Visit(node.Right), each overwriting TempResult on the way. Once VisitBinary returns, the
		/// visitor override writes the combined result last, so the outer Visit still returns the
		/// value for a + b.
		/// </summary>
		protected T Visit(Expression ex) {
			// Reset before each visit because ExpressionVisitor.Visit returns null for a null node
			// without calling any override, so Visit(null) yields default(T) rather than a result
			// left over from an earlier call.
			_visitor.TempResult = default(T);
			_visitor.Visit(ex);
			return _visitor.TempResult;
		}

		/// <summary>
		/// Each default throws, so a subclass overrides only the node kinds it supports, and any
		/// other kind reaching Visit fails with NotImplementedException instead of producing a
		/// silent default value.
		/// </summary>
		protected virtual T VisitBinary(BinaryExpression node) => throw new NotImplementedException();
		protected virtual T VisitConstant(ConstantExpression node) => throw new NotImplementedException();
		protected virtual T VisitBlock(BlockExpression node) => throw new NotImplementedException();
		protected virtual T VisitCatchBlock(CatchBlock node) => throw new NotImplementedException();
		protected virtual T VisitConditional(ConditionalExpression node) => throw new NotImplementedException();
		protected virtual T VisitDebugInfo(DebugInfoExpression node) => throw new NotImplementedException();
		protected virtual T VisitDefault(DefaultExpression node) => throw new NotImplementedException();
		protected virtual T VisitDynamic(DynamicExpression node) => throw new NotImplementedException();
		protected virtual T VisitElementInit(ElementInit node) => throw new NotImplementedException();
		protected virtual T VisitExtension(Expression node) => throw new NotImplementedException();
		protected virtual T VisitGoto(GotoExpression node) => throw new NotImplementedException();
		protected virtual T VisitIndex(IndexExpression node) => throw new NotImplementedException();
		protected virtual T VisitInvocation(InvocationExpression node) => throw new NotImplementedException();
		protected virtual T VisitLabel(LabelExpression node) => throw new NotImplementedException();
		protected virtual T VisitLabelTarget(LabelTarget node) => throw new NotImplementedException();
		protected virtual T VisitLambda<Q>(Expression<Q> node) => throw new NotImplementedException();
		protected virtual T VisitListInit(ListInitExpression node) => throw new NotImplementedException();
		protected virtual T VisitLoop(LoopExpression node) => throw new NotImplementedException();
		protected virtual T VisitMember(MemberExpression node) => throw new NotImplementedException();
		protected virtual T VisitMemberAssignment(MemberAssignment node) => throw new NotImplementedException();
		protected virtual T VisitMemberBinding(MemberBinding node) => throw new NotImplementedException();
		protected virtual T VisitMemberInit(MemberInitExpression node) => throw new NotImplementedException();
		protected virtual T VisitMemberListBinding(MemberListBinding node) => throw new NotImplementedException();
		protected virtual T VisitMemberMemberBinding(MemberMemberBinding node) => throw new NotImplementedException();
		protected virtual T VisitMethodCall(MethodCallExpression node) => throw new NotImplementedException();
		protected virtual T VisitNew(NewExpression node) => throw new NotImplementedException();
		protected virtual T VisitNewArray(NewArrayExpression node) => throw new NotImplementedException();
		protected virtual T VisitParameter(ParameterExpression node) => throw new NotImplementedException();
		protected virtual T VisitRuntimeVariables(RuntimeVariablesExpression node) => throw new NotImplementedException();
		protected virtual T VisitSwitch(SwitchExpression node) => throw new NotImplementedException();
		protected virtual T VisitSwitchCase(SwitchCase node) => throw new NotImplementedException();
		protected virtual T VisitTry(TryExpression node) => throw new NotImplementedException();
		protected virtual T VisitTypeBinary(TypeBinaryExpression node) => throw new NotImplementedException();
		protected virtual T VisitUnary(UnaryExpression node) => throw new NotImplementedException();

		/// <summary>
		/// Adapter from the framework's visitor to the translator. Each override hands the node to
		/// the translator method of the same name and returns the node unchanged without calling
		/// base. The framework therefore never descends into children on its own, and the tree is
		/// never rewritten.
		/// </summary>
		private class ExpressionTranslatingVisitor : ExpressionVisitor {
			private ExpressionTranslator<T> _translator;
			/// <summary>
			/// Written by every override and read by ExpressionTranslator.Visit right after
			/// dispatch; nested translations overwrite it, but each override assigns it only after
			/// its translator method has returned, so the outermost value wins.
			/// </summary>
			public T TempResult;

			public ExpressionTranslatingVisitor(ExpressionTranslator<T> translator) {
				_translator = translator;
			}
			/// <summary>
			/// Same pattern for every override below: compute the result through the translator,
			/// then return node so the framework's visit ends at this node.
			/// </summary>
			protected override Expression VisitBinary(BinaryExpression node) {
				TempResult = _translator.VisitBinary(node);
				return node;
			}
			protected override Expression VisitBlock(BlockExpression node) {
				TempResult = _translator.VisitBlock(node);
				return node;
			}
			protected override CatchBlock VisitCatchBlock(CatchBlock node) {
				TempResult = _translator.VisitCatchBlock(node);
				return node;
			}
			protected override Expression VisitConditional(ConditionalExpression node) {
				TempResult = _translator.VisitConditional(node);
				return node;
			}
			protected override Expression VisitConstant(ConstantExpression node) {
				TempResult = _translator.VisitConstant(node);
				return node;
			}
			protected override Expression VisitDebugInfo(DebugInfoExpression node) {
				TempResult = _translator.VisitDebugInfo(node);
				return node;
			}
			protected override Expression VisitDefault(DefaultExpression node) {
				TempResult = _translator.VisitDefault(node);
				return node;
			}
			protected override Expression VisitDynamic(DynamicExpression node) {
				TempResult = _translator.VisitDynamic(node);
				return node;
			}
			protected override ElementInit VisitElementInit(ElementInit node) {
				TempResult = _translator.VisitElementInit(node);
				return node;
			}
			protected override Expression VisitExtension(Expression node) {
				TempResult = _translator.VisitExtension(node);
				return node;
			}
			protected override Expression VisitGoto(GotoExpression node) {
				TempResult = _translator.VisitGoto(node);
				return node;
			}
			protected override Expression VisitIndex(IndexExpression node) {
				TempResult = _translator.VisitIndex(node);
				return node;
			}
			protected override Expression VisitInvocation(InvocationExpression node) {
				TempResult = _translator.VisitInvocation(node);
				return node;
			}
			protected override Expression VisitLabel(LabelExpression node) {
				TempResult = _translator.VisitLabel(node);
				return node;
			}
			protected override LabelTarget VisitLabelTarget(LabelTarget node) {
				TempResult = _translator.VisitLabelTarget(node);
				return node;
			}
			/// <summary>
			/// Generic like the base method, so Q is the lambda's delegate type and passes straight
			/// through to the translator's VisitLambda&lt;Q&gt;.
			/// </summary>
			protected override Expression VisitLambda<Q>(Expression<Q> node) {
				TempResult = _translator.VisitLambda(node);
				return node;
			}
			protected override Expression VisitListInit(ListInitExpression node) {
				TempResult = _translator.VisitListInit(node);
				return node;
			}
			protected override Expression VisitLoop(LoopExpression node) {
				TempResult = _translator.VisitLoop(node);
				return node;
			}
			protected override Expression VisitMember(MemberExpression node) {
				TempResult = _translator.VisitMember(node);
				return node;
			}
			protected override MemberAssignment VisitMemberAssignment(MemberAssignment node) {
				TempResult = _translator.VisitMemberAssignment(node);
				return node;
			}
			protected override MemberBinding VisitMemberBinding(MemberBinding node) {
				TempResult = _translator.VisitMemberBinding(node);
				return node;
			}
			protected override Expression VisitMemberInit(MemberInitExpression node) {
				TempResult = _translator.VisitMemberInit(node);
				return node;
			}
			protected override MemberListBinding VisitMemberListBinding(MemberListBinding node) {
				TempResult = _translator.VisitMemberListBinding(node);
				return node;
			}
			protected override MemberMemberBinding VisitMemberMemberBinding(MemberMemberBinding node) {
				TempResult = _translator.VisitMemberMemberBinding(node);
				return node;
			}
			protected override Expression VisitMethodCall(MethodCallExpression node) {
				TempResult = _translator.VisitMethodCall(node);
				return node;
			}
			protected override Expression VisitNew(NewExpression node) {
				TempResult = _translator.VisitNew(node);
				return node;
			}
			protected override Expression VisitNewArray(NewArrayExpression node) {
				TempResult = _translator.VisitNewArray(node);
				return node;
			}
			protected override Expression VisitParameter(ParameterExpression node) {
				TempResult = _translator.VisitParameter(node);
				return node;
			}
			protected override Expression VisitRuntimeVariables(RuntimeVariablesExpression node) {
				TempResult = _translator.VisitRuntimeVariables(node);
				return node;
			}
			protected override Expression VisitSwitch(SwitchExpression node) {
				TempResult = _translator.VisitSwitch(node);
				return node;
			}
			protected override SwitchCase VisitSwitchCase(SwitchCase node) {
				TempResult = _translator.VisitSwitchCase(node);
				return node;
			}
			protected override Expression VisitTry(TryExpression node) {
				TempResult = _translator.VisitTry(node);
				return node;
			}
			protected override Expression VisitTypeBinary(TypeBinaryExpression node) {
				TempResult = _translator.VisitTypeBinary(node);
				return node;
			}
			protected override Expression VisitUnary(UnaryExpression node) {
				TempResult = _translator.VisitUnary(node);
				return node;
			}
		}
	}
}
