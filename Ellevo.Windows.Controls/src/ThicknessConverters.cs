using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ellevo.Windows.Controls
{
    /// <summary>Converters of a length to a thickness on one side only.</summary>
    public static class ThicknessConverters
    {
        public static readonly IValueConverter ToLeftThickness = new SideConverter(d => new Thickness(d, 0, 0, 0));
        public static readonly IValueConverter ToTopThickness = new SideConverter(d => new Thickness(0, d, 0, 0));
        public static readonly IValueConverter ToRightThickness = new SideConverter(d => new Thickness(0, 0, d, 0));
        public static readonly IValueConverter ToBottomThickness = new SideConverter(d => new Thickness(0, 0, 0, d));

        private sealed class SideConverter : IValueConverter
        {
            private readonly Func<double, Thickness> _toThickness;

            public SideConverter(Func<double, Thickness> toThickness)
            {
                _toThickness = toThickness;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
                => value == null ? DependencyProperty.UnsetValue : _toThickness(System.Convert.ToDouble(value, culture));

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => throw new NotSupportedException();
        }
    }
}
