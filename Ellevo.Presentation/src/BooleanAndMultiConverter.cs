using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Ellevo.Presentation
{
    /// <summary>
    /// True when every bound value is <see langword="true"/>.
    /// </summary>
    public sealed class BooleanAndMultiConverter : IMultiValueConverter
    {
        public static BooleanAndMultiConverter Default { get; } = new BooleanAndMultiConverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.All(value => value is bool b && b);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
