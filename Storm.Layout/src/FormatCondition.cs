/*
 * Describes a conditional format as a condition type, an operator, up to two operand values and
 * three colors. It also supplies three presets that compare a cell value with zero: equal, less
 * and greater. Each factory returns a new instance, so a caller can change one without affecting
 * later calls.
 */
namespace Storm.Layout
{
    public class FormatCondition
    {
        public XlFormatConditionType Type { get; set; }
        public XlFormatConditionOperator Operator { get; set; }
        public WithValue Formula1 { get; set; }
        public WithValue Formula2 { get; set; }
        public int FontColor { get; set; }
        public int BorderColor { get; set; }
        public int InteriorColor { get; set; }

        /// <summary>
        /// Only Formula1 is set, so Formula2 stays null and BorderColor stays 0 in all three
        /// presets.
        /// </summary>
        public static FormatCondition GetZeroCondition()
        {
            return new FormatCondition
            {
                Type = XlFormatConditionType.xlCellValue,
                Operator = XlFormatConditionOperator.xlEqual,
                Formula1 = PrimitiveValue.From(0),
                InteriorColor = Colors.ZeroBackground,
                FontColor = Colors.Black,
            };
        }

        /// <summary>
        /// Shares operand 0 with the other presets and differs only in operator and colors.
        /// </summary>
        public static FormatCondition GetNegativeCondition()
        {
            return new FormatCondition
            {
                Type = XlFormatConditionType.xlCellValue,
                Operator = XlFormatConditionOperator.xlLess,
                Formula1 = PrimitiveValue.From(0),
                InteriorColor = Colors.NegativeBackground,
                FontColor = Colors.NegativeForeground,
            };
        }

        public static FormatCondition GetPositiveCondition()
        {
            return new FormatCondition
            {
                Type = XlFormatConditionType.xlCellValue,
                Operator = XlFormatConditionOperator.xlGreater,
                Formula1 = PrimitiveValue.From(0),
                InteriorColor = Colors.PositiveBackground,
                FontColor = Colors.PositiveForeground,
            };
        }
    }
}
