using System;
using System.Globalization;
using System.Windows.Data;

namespace Ellevo.Presentation
{
    public static class BooleanConverters
    {
        /// <summary>True when the value equals the converter parameter.</summary>
        public static IValueConverter IsEqual { get; } = new DelegateConverter((value, parameter) => Equals(value, parameter));

        /// <summary>True when the value is not null.</summary>
        public static IValueConverter IsNonNull { get; } = new DelegateConverter((value, parameter) => value != null);

        /// <summary>Negates a boolean value.</summary>
        public static IValueConverter Negation { get; } = new DelegateConverter((value, parameter) => !(value is bool b && b));

        /// <summary>True when every bound value is true.</summary>
        public static IMultiValueConverter MultiAnd => BooleanAndMultiConverter.Default;

        private sealed class DelegateConverter : IValueConverter
        {
            private readonly Func<object, object, object> _convert;

            public DelegateConverter(Func<object, object, object> convert)
            {
                _convert = convert;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => _convert(value, parameter);

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }
    }
}
