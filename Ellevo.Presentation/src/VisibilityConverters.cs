using System;
using System.Globalization;
using System.Windows.Data;

namespace Ellevo.Presentation
{
    public static class VisibilityConverters
    {
        /// <summary>Collapsed when the value is null, otherwise Visible.</summary>
        public static IValueConverter CollapsedIfNull { get; } = new CollapsedIfNullConverter();

        private sealed class CollapsedIfNullConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                value == null ? VisibilityBoxes.Collapsed : VisibilityBoxes.Visible;

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }
    }
}
