/*
 * Formats a double price for WPF multi-bindings: values[0] is the number, and the remaining bound
 * values supply an optional formatter, format type and extra string in any order. The converter
 * formats one way only, since ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class PriceFormattableConverter : IMultiValueConverter
    {
        /// <summary>
        /// The class has no fields, so one shared instance can serve every binding.
        /// </summary>
        public static PriceFormattableConverter Default { get; } = new PriceFormattableConverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a boxed double in the first slot yields null.
            if (values[0] is double f) {
                IPriceFormattable formattable = null;
                PriceFormatType? priceType = null;
                string specific = null;
                
                // The first value of each kind wins and later duplicates are ignored; once all
                // three are found, the next value stops the scan.
                for (int i = 1; i < values.Length; ++i)
                {
                    object value = values[i];
                    if (formattable == null && value is IPriceFormattable)
                    {
                        formattable = value as IPriceFormattable;
                    }
                    else if (!priceType.HasValue && value is PriceFormatType)
                    {
                        priceType = value as PriceFormatType?;
                    }
                    else if (specific == null && value is string)
                    {
                        specific = value as string;
                    }
                    else if (formattable != null && priceType.HasValue && specific != null)
                    {
                        break;
                    }
                }

                // Missing inputs fall back to PriceFormatUtils.DefaultFormatting and
                // default(PriceFormatType), while specific is passed through and may be null.
                return (formattable ?? PriceFormatUtils.DefaultFormatting).FormatEx(f, priceType.GetValueOrDefault(), specific);
            }

            return null;
        }
        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
