/*
 * Multi-binding converter that returns true when the second bound value is an IList containing the
 * first, and false otherwise; it converts only one way.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace Storm.Ui;

public class CollectionContainsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var item = values[0];
        var list = values[1] as IList;
        return list != null && list.Contains(item);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
