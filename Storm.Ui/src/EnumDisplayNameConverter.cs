using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using QuadeRex.Reflection;

namespace Storm.Ui
{
    /// <summary>
    /// An enum value's display name (its <see cref="DisplayNameExAttribute"/>, else its name).
    /// </summary>
    public sealed class EnumDisplayNameConverter : IValueConverter
    {
        public static EnumDisplayNameConverter Default { get; } = new EnumDisplayNameConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Enum enumValue ? enumValue.ToDisplayName() : DependencyProperty.UnsetValue;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => DependencyProperty.UnsetValue;
    }
}
