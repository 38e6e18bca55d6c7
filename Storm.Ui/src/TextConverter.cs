/*
 * Value converter that passes values through unchanged toward the target and turns null or empty
 * text back into the integer 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Storm.Ui;

public class TextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null || string.IsNullOrEmpty(value.ToString()))
        {
            return 0;
        }

        return value;
    }
}
