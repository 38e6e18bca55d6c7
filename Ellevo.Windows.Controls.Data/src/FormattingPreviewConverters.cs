/*
 * Supplies two one-way converters that render a sample number under a chosen QuantityFormatType.
 * In both, the bound value is the format and the ConverterParameter is the sample number. If the
 * value is not a format, or the parameter is of an unsupported type, the result is UnsetValue.
 * Quantities passes integer samples to QuantityFormat.ToString, while Valuations formats
 * floating-point samples itself.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public static class FormattingPreviewConverters
    {
        public static IValueConverter Quantities { get; } = new QuantityConverter();

        public static IValueConverter Valuations { get; } = new ValuationConverter();

        private class QuantityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                QuantityFormatType format;

                if (value is QuantityFormatType)
                {
                    format = (QuantityFormatType)value;
                }
                else
                {
                    return DependencyProperty.UnsetValue;
                }

                // Each integer type is matched exactly, because a boxed value unboxes only to its
                // own type; byte, ulong, or a parameter written as plain text in XAML (which
                // arrives as a string) all give UnsetValue.
                if (parameter is long)
                {
                    long val = (long)parameter;

                    return QuantityFormat.ToString(val, format);
                }
                else if (parameter is int)
                {
                    int val = (int)parameter;

                    return QuantityFormat.ToString(val, format);
                }
                else if (parameter is uint)
                {
                    uint val = (uint)parameter;

                    return QuantityFormat.ToString(val, format);
                }
                else if (parameter is short)
                {
                    short val = (short)parameter;

                    return QuantityFormat.ToString(val, format);
                }
                else
                {
                    return DependencyProperty.UnsetValue;
                }
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }


        private class ValuationConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                QuantityFormatType format;

                if (value is QuantityFormatType)
                {
                    format = (QuantityFormatType)value;
                }
                else
                {
                    return DependencyProperty.UnsetValue;
                }

                double val;
                // A FixedPoint sample is converted to double, so both sample types take the same
                // formatting path below.
                if (parameter is double)
                {
                    var d = (double)parameter;
                    val = d;
                }
                else if (parameter is FixedPoint)
                {
                    val = ((FixedPoint)parameter).AsDouble();
                }
                else
                {
                    return DependencyProperty.UnsetValue;
                }

                // Only the Scaled flag is tested here; other format flags do not change the
                // output.
                bool scaled = (format & QuantityFormatType.Scaled) != 0;
                if (!scaled)
                {
                    // Unscaled values use the default double format, so 1234.5 shows as "1234.5".
                    return val.ToString();
                }

                // Scaled values get group separators and three decimals, so 1234.5 shows as
                // "1,234.500" under an English culture; both branches use the thread's current
                // culture, not the culture argument.
                return val.ToString("N3");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
    }
}
