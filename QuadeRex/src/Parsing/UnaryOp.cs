/*
 * Operator nodes. UnaryOperator records only an operator type, UnaryOp applies a type to one
 * operand, and BinaryOp applies a type to a left and a right operand. Equality requires the same
 * operator type and recursively equal operands in the same positions.
 */
using Pidgin;

namespace QuadeRex.Parsing
{
    /// <summary>
    /// Carries the operator type alone, with no operand. Equality therefore depends on the type
    /// only.
    /// </summary>
    public class UnaryOperator : BaseExpr
    {
        public UnaryOperatorType Type { get; }

        public UnaryOperator(UnaryOperatorType type, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Type = type;
        }

        public UnaryOperator(UnaryOperatorType type)
        {
            Type = type;
        }

        public override bool Equals(IExpr other) => other is UnaryOperator rhs && Type == rhs.Type;
    }

    public class UnaryOp : BaseExpr
    {
        public UnaryOperatorType Type { get; }

        public IExpr Expr { get; }

        public UnaryOp(UnaryOperatorType type, IExpr expr, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Type = type;
            Expr = expr;
        }

        public UnaryOp(UnaryOperatorType type, IExpr expr)
        {
            Type = type;
            Expr = expr;
        }

        /// <summary>
        /// Compares the type first, then recurses into the operand. Type is a value field, so the
        /// cheap check comes before the tree walk.
        /// </summary>
        public override bool Equals(IExpr other) => other is UnaryOp rhs &&
                                                    Type == rhs.Type &&
                                                    Expr.Equals(rhs.Expr);
    }

    public class BinaryOp : BaseExpr
    {
        public BinaryOperatorType Type { get; }

        public IExpr Left { get; }

        public IExpr Right { get; }

        public BinaryOp(BinaryOperatorType type, IExpr left, IExpr right, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Type = type;
            Left = left;
            Right = right;
        }

        public BinaryOp(BinaryOperatorType type, IExpr left, IExpr right)
        {
            Type = type;
            Left = left;
            Right = right;
        }

        /// <summary>
        /// Operands are matched by position, so a+b and b+a are unequal even for operators that
        /// commute.
        /// </summary>
        public override bool Equals(IExpr other) =>
            other is BinaryOp rhs
                && Type == rhs.Type
                && Left.Equals(rhs.Left)
                && Right.Equals(rhs.Right);
    }
}
