/*
 * Converts a DataGridHeadersVisibility value to true when it shares any flag with the converter
 * parameter. For example, All with parameter Row gives 3 & 2 = 2, which is true, while Column with
 * Row gives 0, which is false. It converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Markup;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public sealed class DataGridHeadersVisibleTestConverter : Ellevo.Presentation.ConverterMarkupExtension<DataGridHeadersVisibleTestConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must be a boxed DataGridHeadersVisibility rather than a string, or the
            // cast throws.
            DataGridHeadersVisibility test = (DataGridHeadersVisibility) parameter;
            return (((DataGridHeadersVisibility) value) & test) != 0;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
