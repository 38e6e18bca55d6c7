/*
 * Shows an int as itself, except that zero is shown as the AtmOnly label; ConvertBack turns the
 * label or numeric text back into an int.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class AtmConverter : IValueConverter
    {
        public const string AtmOnly = "ATM only";
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-int value, null included, throws NotSupportedException.
            if (value is int i)
            {
                if (i == 0)
                {
                    return AtmOnly;
                }
                return i;
            }
            throw new NotSupportedException("Conversion not supported");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string str = value?.ToString();

            // "ATM only" gives 0, numeric text such as "5" gives 5, and any other text or null
            // gives 2.
            return str == AtmOnly ? 0 : int.TryParse(str, out var i) ? i : 2;
        }
    }
}
