using Ellevo.Data;

namespace Storm.Layout
{
    public static class ExcelFormatting
    {
        /// <summary>
        /// Moniker corresponding to the Excel "General" number format.
        /// </summary>
        public const string GeneralFormatMoniker = "General";

        /// <summary>
        /// Gets a format string corresponding to the specified number of decimals.
        /// </summary>
        /// <param name="decimals">The number of decimals [0-15].</param>
        /// <param name="numberFormat">Gets the format corresponding to the number of decimals.</param>
        /// <returns><see langword="true"/> if a format was successfully determined that corresponds to the specified amount, otherwise <see langword="false"/>.</returns>
        public static bool TryGetNumberFormatForDecimals(int decimals, out string? numberFormat)
        {
            numberFormat = decimals switch
            {
                0 => "0",
                1 => "0.0",
                2 => "0.00",
                3 => "0.000",
                4 => "0.0000",
                5 => "0.00000",
                6 => "0.000000",
                7 => "0.0000000",
                8 => "0.00000000",
                9 => "0.000000000",
                10 => "0.0000000000",
                11 => "0.00000000000",
                12 => "0.000000000000",
                13 => "0.0000000000000",
                14 => "0.00000000000000",
                15 => "0.000000000000000",
                _ => null
            };

            return numberFormat is not null;
        }
    }
}
