/*
 * Formats a DateTime as text using the aggregation passed at construction, so each aggregation
 * needs its own instance to get its own date format; conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class DateToStringConverter : IValueConverter
    {
        private readonly Aggregation _aggregation;

        public DateToStringConverter(Aggregation aggregation)
        {
            _aggregation = aggregation;
        }

        public object Convert(object val, Type targetType, object parameter, CultureInfo culture)
        {
            // The target type is checked before the value, so an unsupported target type throws
            // even for null input.
            if (targetType != typeof(string) && targetType != typeof(object))
            {
                throw new Exception("Cant convert date to anything but string or object. Target type passed: " + targetType);
            }

            // Non-DateTime values, null included, give null.
            return val is DateTime dt ? _aggregation.FormatDate( dt ) : null;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
