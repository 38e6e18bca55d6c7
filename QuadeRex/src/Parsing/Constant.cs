/*
 * Literal nodes for the parser. Constant<T> keeps one value of any type, with sealed-type variants
 * for int, bool and string. DoubleConstant stores a decimal as an integer digit count plus a scale
 * instead of a double. Every class has two constructors, one taking source positions and one
 * leaving them at default.
 */
using Pidgin;

namespace QuadeRex.Parsing
{
    public partial class Constant<T> : BaseExpr
    {
        public Constant(T val, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Value = val;
        }

        /// <summary>
        /// Positions stay at default here, so nodes built in code without source text compare and
        /// behave the same, apart from carrying no location.
        /// </summary>
        public Constant(T val)
        {
            Value = val;
        }

        public T Value { get; }
    }

    public class IntConstant : Constant<int>
    {
        public IntConstant(int val, SourcePos startPos, SourcePos endPos) : base(val, startPos, endPos)
        {
        }

        public IntConstant(int val) : base(val)
        {
        }
    }

    public class BoolConstant : Constant<bool>
    {
        public BoolConstant(bool val, SourcePos startPos, SourcePos endPos) : base(val, startPos, endPos)
        {
        }

        public BoolConstant(bool val) : base(val)
        {
        }
    }

    public class StringConstant : Constant<string>
    {
        public StringConstant(string val, SourcePos startPos, SourcePos endPos) : base(val, startPos, endPos)
        {
        }

        public StringConstant(string val) : base(val)
        {
        }
    }

    public class DoubleConstant : BaseExpr
    {
        /// <summary>
        /// The value is kept as integer digits plus a count of decimal places, so the parsed text
        /// is held exactly and not rounded into a double.
        /// </summary>
        public DoubleConstant(int value, int precision, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Value = value;
            Precision = precision;
        }

        public DoubleConstant(int value, int precision)
        {
            Value = value;
            Precision = precision;
        }

        public int Value { get; }

        public int Precision { get; }

        /// <summary>
        /// Scales the digits down by the precision, for example Value 314 and Precision 2 give 314
        /// * 10^-2 = 3.14, while a negative precision scales up.
        /// </summary>
        public double GetValue() => Value * System.Math.Pow(10, -Precision);

        /// <summary>
        /// Compares the raw pair, not the scaled number, so 314 with precision 2 and 3140 with
        /// precision 3 are unequal even though both mean 3.14.
        /// </summary>
        public override bool Equals(IExpr other) =>
            other is DoubleConstant rhs &&
            Value == rhs.Value &&
            Precision == rhs.Precision;

        /// <summary>
        /// Formats the computed double with double.ToString(), which follows the current culture,
        /// so the decimal separator can differ between machines.
        /// </summary>
        public override string ToString() => GetValue().ToString();
    }
}
