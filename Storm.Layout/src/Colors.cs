/*
 * Named colour constants for the layout, each packed by RGB into one int with red in the low byte,
 * green in the next byte and blue in bits 16 to 23.
 */
namespace Storm.Layout
{
    public static class Colors
    {
        public static int ErrorBackground = RGB(255, 225, 225);
        public static int SymbolBackground = RGB(248, 242, 248);
        public static int StaticForeground = RGB(0, 0, 128);
        public static int DefaultBackground = RGB(255, 255, 255);
        public static int Black = RGB(0, 0, 0);
        public static int ZeroBackground = RGB(255, 204, 153);
        public static int NegativeBackground = RGB(255, 199, 206);
        public static int NegativeForeground = RGB(156, 0, 6);
        public static int PositiveBackground = RGB(198, 239, 206);
        public static int PositiveForeground = RGB(0, 97, 0);
        public static int DiagonalBackground = RGB(147, 205, 221);
        public static int UpdatedTable = RGB(191, 239, 255);
        public static int InsertedTable = RGB(255, 255, 0);
        public static int ErrorTable = RGB(255, 0, 0);

        /// <summary>
        /// Blue lands highest, so RGB(0, 0, 128) gives 128 &lt;&lt; 16 = 8388608 and RGB(255, 0, 0)
        /// gives 255.
        /// </summary>
        private static int RGB(byte red, byte green, byte blue)
        {
            return red | (green << 8) | (blue << 16);
        }
    }
}
