/*
 * Shortens backslash-separated paths for display by keeping the first two and last three segments
 * around an ellipsis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class ShortPathConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as string;
            if(str != null) {
                var arr = str.Split('\\');
                // Paths with at most five segments pass through unchanged; a\b\c\d\e\f has six
                // segments and becomes a\b\...\d\e\f.
                if(arr.Length <= 5)
                    return str;
                else
                    return string.Join("\\", arr.Take(2).Concat(new List<string> { "..." }).Concat(arr.Skip(arr.Length - 3)));
            }
            // Values that are not strings yield null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
