/*
 * Renders a two-operand arithmetic expression as text. It wraps the result in parentheses so that
 * it nests safely inside larger formulas, whatever the operator precedence.
 */
using System;
using QuadeRex;
using QuadeRex.Reflection;

namespace Storm.Layout {
    public class MathFormula : WithValue {
        private readonly CellReference _first;
        private readonly CellReference _second;
        private readonly MathOperation _operation;

        public MathFormula(CellReference first, CellReference second, MathOperation operation)
        {
            _first = first;
            _second = second;
            _operation = operation;
        }

        public string Value
        {
            // The operator comes from the operation's display name. For example, A1 and B2 with
            // Addition give (A1+B2).
            get { return String.Format("({0}{1}{2})", _first.Value, _operation.ToDisplayName(), _second.Value); }
        }
    }
}
