/*
 * Holds formatting settings for cells: boldness, background, font color, border weight, number
 * format, alignment, wrapping and auto-fit. GetDefault is the starting point that FormatMaker
 * adjusts. It sets Background and BorderWeight to -1, the "General" number format and general
 * horizontal with bottom vertical alignment. Every other setting keeps its zero or false value.
 */
namespace Storm.Layout
{
    public class RangeFormat
    {
        public const string GeneralNumberFormat = "General";

        public bool Bold { get; set; }
        public int Background { get; set; }
        public int FontColor { get; set; }
        public int BorderWeight { get; set; }
        public string NumberFormat { get; set; }
        public XlHAlign HorizontalAlignment { get; set; }
        public XlVAlign VerticalAlignment { get; set; }
        public bool WrapText { get; set; }
        public bool AutoFit { get; set; }

        public static RangeFormat GetDefault()
        {
            return new RangeFormat
                       {
                           Background = -1,
                           BorderWeight = -1,
                           NumberFormat = GeneralNumberFormat,
                           HorizontalAlignment = XlHAlign.xlHAlignGeneral,
                           VerticalAlignment = XlVAlign.xlVAlignBottom
                       };
        }
    }
}
