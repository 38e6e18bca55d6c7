using Pidgin;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Parsing
{
    /// <summary>
    /// Base class for statement attributes like precision spec ".2", start date "..D": or end date ":..D".
    /// </summary>
    public abstract class StatementAttribute : BaseExpr
    {
        public StatementAttribute(SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
        }

        public StatementAttribute()
        {
        }
    }

    public class PrecisionSpecifier : StatementAttribute
    {
        public PrecisionSpecifier(int decimals, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Decimals = decimals;
        }

        public PrecisionSpecifier(int decimals)
        {
            Decimals = decimals;
        }

        public override bool Equals(IExpr other) => other is PrecisionSpecifier rhs ? Decimals.Equals(rhs.Decimals) : false;

        public int Decimals { get; }
    }

    public class ValidFromUntilAttribute : StatementAttribute
    {
        public ValidFromUntilAttribute(string value, bool validFrom, SourcePos startPos, SourcePos endPos) : this(value, validFrom)
        {
            StartPos = startPos;
            EndPos = endPos;
        }

        public ValidFromUntilAttribute(string value, bool validFrom)
        {
            try
            {
                Value = System.DateTime.Parse(value);
            }
            catch { }
            ValidFrom = validFrom;
        }

        public override bool Equals(IExpr other) => other is ValidFromUntilAttribute rhs ?
            Value.Equals(rhs.Value) && ValidFrom.Equals(rhs.ValidFrom) : false;

        public System.DateTime Value { get; }
        public bool ValidFrom { get; }
    }

    public class ConversionSpecifier : StatementAttribute
    {
        public ConversionSpecifier(string value, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Value = value;
        }

        public ConversionSpecifier(string value, string? convspecific)
        {
            Value = value;
            if (double.TryParse(convspecific, out var cnv))
            {
                ConversionFactor = cnv;
            }
            else
            {
                CurrencySource = convspecific;
            }
        }

        public override bool Equals(IExpr other) => other is ConversionSpecifier rhs && Value.Equals(rhs.Value) && System.Nullable.Equals(ConversionFactor, rhs.ConversionFactor) && string.Equals(CurrencySource, rhs.CurrencySource);

        public string Value { get; }
        public double? ConversionFactor { get; }
        public string? CurrencySource { get; }
    }

    public class HighLowAttribute : StatementAttribute
    {
        public HighLowAttribute(int val)
        {
            Value = val;
        }

        public int Value { get; }

        public override bool Equals(IExpr other) => other is HighLowAttribute rhs && rhs.Value == Value;
    }

    /// <summary>
    /// Represents a statement consisting of an expression and a collection of attributes. 
    /// This class inherits from BaseExpr and can be used to model statements in an Abstract Syntax Tree (AST) or similar code representation. 
    /// Attributes allow additional metadata or behavior to be attached to the expression. Compound attributes
    /// </summary>
    /// <remarks>
    /// Statement implements IExpr, allowing it to be used interchangeably with other expression types.
    /// The attributes can be used to store information such as annotations, comments, or other metadata relevant to the expression.
    /// </remarks>
    public class Statement : BaseExpr
    {
        /// <summary>
        /// contains the statement expression with den attributes were present
        /// attributes may be modified by their ends
        /// </summary>
        /// <param name="expr"></param>
        /// <param name="attrs"></param>
        /// <param name="startPos"></param>
        /// <param name="endPos"></param>
        public Statement(IExpr expr, IEnumerable<StatementAttribute> attrs, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Expression = expr;
            Attributes = attrs;
        }

        public IExpr Expression { get; }

        public IEnumerable<StatementAttribute> Attributes { get; }

        public override bool Equals(IExpr other) => other is Statement rhs && Expression?.Equals(rhs.Expression) == true && Attributes?.SequenceEqual(rhs.Attributes) == true;
    }
}
