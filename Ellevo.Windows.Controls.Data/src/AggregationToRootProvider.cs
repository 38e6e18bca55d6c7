/*
 * Maps an aggregation value to a symbol-tree root provider for WPF bindings: only a value that is
 * an Aggregation equal to Aggregation.ForwardCurve selects the curve roots provider, while null,
 * other types and other aggregations get the general symbol tree provider.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class AggregationToRootProvider : IValueConverter
    {
        public static readonly AggregationToRootProvider Default = new AggregationToRootProvider();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value as Aggregation is not { } aggregation || !Aggregation.ForwardCurve.Equals(aggregation))
            {
                return SymbolBrowserTreeRootProviders.SymbolTreeProvider;
            }
            return SymbolBrowserTreeRootProviders.CurveRootsTreeProvider;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
