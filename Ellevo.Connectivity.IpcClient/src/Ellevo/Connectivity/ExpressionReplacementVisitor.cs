/*
 * Rewrites an expression tree by passing every visited node through a replacement function and
 * then continuing the visit into whatever that function returned.
 */
using System;
using System.Linq.Expressions;

namespace Ellevo.Connectivity {
	internal class ExpressionReplacementVisitor : ExpressionVisitor {
		private readonly Func<Expression, Expression> _getReplacement;

		public ExpressionReplacementVisitor(Func<Expression, Expression> getReplacement) {
			_getReplacement = getReplacement;
		}

		public override Expression Visit(Expression node) {
			if (node == null)
				return null;

			var replacement = _getReplacement(node);
			// Calling base.Visit on the replacement offers its children to the function too;
			// Replace matches only the exact original node instance, by reference.
			return base.Visit(replacement);
		}

		public static Expression Replace(Expression expr, Expression original, Expression replacement) {
			return Replace(expr, node => ReferenceEquals(node, original) ? replacement : node);
		}

		public static Expression Replace(Expression expr, Func<Expression, Expression> getReplacement) {
			var visitor = new ExpressionReplacementVisitor(getReplacement);
			var result = visitor.VisitAndConvert(expr, "ParameterTransplant");
			if (result == null)
				throw new Exception("Internal error, ExpressionVisitor.VisitAndConvert returned null");

			return result;
		}
	}
}
