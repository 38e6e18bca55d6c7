/*
 * Converts a DataGridGridLinesVisibility value to a bool that is true only for All and Vertical,
 * so Horizontal and None give false. It converts one way only; ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public sealed class DataGridVerticalGridLinesVisibleConverter : ConverterMarkupExtension<DataGridVerticalGridLinesVisibleConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var gridLinesVisibility = (DataGridGridLinesVisibility)value;
            return gridLinesVisibility== DataGridGridLinesVisibility.All || gridLinesVisibility == DataGridGridLinesVisibility.Vertical;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
