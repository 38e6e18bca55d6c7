/*
 * Multi-binding converter that picks one of two candidate values by the lightness of a source
 * colour. values[0] is the source, values[1] is used when it is light and values[2] when it is
 * dark. A SolidColorBrush or a Color is accepted as the source, and anything else yields
 * DependencyProperty.UnsetValue. A chosen ColorNode is shaped to a Color, string or Brush target,
 * while other chosen values pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Ellevo.Presentation;

namespace Ellevo.Theming
{
    public sealed class LightDarkColorChooserTickerConverter : IMultiValueConverter
    {
        public static LightDarkColorChooserTickerConverter Default { get; } = new LightDarkColorChooserTickerConverter();

        private static readonly RuntimeTypeHandle ColorTypeHandle = typeof(Color).TypeHandle;
        private static readonly RuntimeTypeHandle BrushTypeHandle = typeof(Brush).TypeHandle;
        private static readonly RuntimeTypeHandle StringTypeHandle = typeof(string).TypeHandle;

        private static object Convert(Color color, object[] values)
        {
            // Needs at least three values, because fewer values make the index throw.
            return ColorHelpers.IsLightColor(color) ? values[1] : values[2];
        }

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var value = values[0];
            object convertedValue = null;

            switch (value)
            {
                case SolidColorBrush solidColorBrush:
                    convertedValue = Convert(solidColorBrush.Color, values);
                    break;
                case Color sourceColor:
                    convertedValue = Convert(sourceColor, values);
                    break;
            }

            // A null candidate is treated like an unrecognised source and gives UnsetValue.
            if (convertedValue != null)
            {
                if (convertedValue is ColorNode colorNode)
                {
                    if (targetType != null && targetType.TypeHandle.Equals(ColorTypeHandle))
                    {
                        return colorNode.Color;
                    }

                    if (targetType != null && targetType.TypeHandle.Equals(StringTypeHandle))
                    {
                        return colorNode.Color.ToStringInvariant();
                    }

                    // The handle check is exact, so a target of SolidColorBrush does not match
                    // here and gets the ColorNode itself.
                    if (targetType != null && targetType.TypeHandle.Equals(BrushTypeHandle))
                    {
                        return colorNode.Brush;
                    }
                }

                return convertedValue;
            }

            return DependencyProperty.UnsetValue;
        }
        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
