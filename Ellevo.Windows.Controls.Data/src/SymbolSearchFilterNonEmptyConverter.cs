/*
 * A one-way WPF converter that tells whether a filter differs from the default. It returns boxed
 * true for a SymbolSearchFilterData that hides expired symbols, shows unpermissioned ones or has
 * any non-empty description, and boxed false for anything else, including null or values of other
 * types.
 */
using QuadeRex;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class SymbolSearchFilterNonEmptyConverter : IValueConverter
    {
        public static SymbolSearchFilterNonEmptyConverter Default { get; } = new SymbolSearchFilterNonEmptyConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var filter = value as SymbolSearchFilterData;

            // Only the description strings are tested, not the SymbolTypes, Exchanges or
            // DataProviders collections, so a filter with lists but null descriptions counts as
            // empty.
            return filter != null && (!filter.ShowExpired || filter.ShowUnpermissioned
                || !string.IsNullOrEmpty(filter.SymbolTypesDescription)
                || !string.IsNullOrEmpty(filter.ExchangesDescription)
                || !string.IsNullOrEmpty(filter.DataProvidersDescription))
            ? BooleanBoxes.TrueBox
            : BooleanBoxes.FalseBox;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
