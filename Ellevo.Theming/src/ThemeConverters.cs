/*
 * Exposes one shared converter that turns a bool into the theme's input-element foreground when
 * true and background when false, shaped to the target type.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Ellevo.Theming
{
    public static class ThemeConverters
    {
        private sealed class ForegroundIfTrueOtherwiseBackgroundImpl : IValueConverter
        {
            #region IValueConverter Members

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is bool)
                {
                    var b = (bool)value;
                    return Convert(b, targetType);
                }

                // A null or non-bool value returns the converter parameter as the fallback.
                return parameter;
            }

            private static object Convert(bool b, Type targetType)
            {
                var themeValue = b ? Theme.InputElement.Foreground : Theme.InputElement.Background;
                // IsAssignableFrom accepts Brush and any subclass. Color must match exactly, and
                // other targets get the theme value itself.
                if (typeof(Brush).IsAssignableFrom(targetType))
                {
                    return themeValue.Brush;
                }

                if (targetType == typeof(Color))
                {
                    return themeValue.Color;
                }

                return themeValue;
            }

            object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
            #endregion
        }

        public static IValueConverter ForegroundIfTrueOtherwiseBackground { get; } = new ForegroundIfTrueOtherwiseBackgroundImpl();
    }
}
