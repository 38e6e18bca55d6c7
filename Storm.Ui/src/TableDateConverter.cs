/*
 * Turns several bound values into one date label for a table. The values are tried in order, and
 * the first one that yields text decides the result; if none does, the result is "latest". A
 * string converter parameter becomes a prefix placed before a colon.
 */
namespace Storm.Ui
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public sealed class TableDateConverter : IMultiValueConverter
    {
        /// <summary>
        /// The converter holds no state, so this one instance serves every binding.
        /// </summary>
        public static IMultiValueConverter Instance { get; } = new TableDateConverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string prefix = parameter as string;
            // Later values are used only when earlier ones are null, empty strings, unmatched
            // types, or merges of at most one symbol.
            for (int dvIndex = 0; dvIndex < values.Length; dvIndex++)
            {
                switch (values[dvIndex])
                {
                    case MergedSelectedTableSymbol merged:
                        if (merged.SymbolCount > 1)
                        {
                            string mergedDate = null;
                            foreach (SelectedTableSymbol symbol in merged)
                            {
                                string symbolDate = symbol.CurveDate?.DisplayString;
                                // Leading symbols without a curve date are simply overwritten, so
                                // they don't count as a mismatch.
                                if (mergedDate == null)
                                {
                                    mergedDate = symbolDate;
                                }
                                else if (!string.Equals(mergedDate, symbolDate))
                                {
                                    // The first differing date ends the scan: prefix "Date" with
                                    // three symbols holding two distinct dates gives "Date (3):
                                    // -".
                                    return prefix is null ? "-" : $"{prefix} ({merged.SymbolCount}): -";
                                }
                            }

                            // This is reached only when every symbol lacked a curve date.
                            if (mergedDate == null)
                            {
                                mergedDate = "-";
                            }

                            return prefix is null ? mergedDate : $"{prefix} ({merged.SymbolCount}): {mergedDate}";
                        }

                        break;

                    case DateTime date:
                        return prefix is null ? date.ToShortDateString() : prefix + ": " + date.ToShortDateString();

                    case string dateString when !string.IsNullOrEmpty(dateString):
                        return prefix is null ? dateString : prefix + ": " + dateString;
                }
            }

            return prefix is null ? "latest" : prefix + ": latest";
        }

        /// <summary>
        /// Conversion is one-way only.
        /// </summary>
        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
