/*
 * Converts between PasswordSaveMethod values and their underlying integers for WPF bindings using
 * plain casts in both directions. Default is a single shared instance that bindings can reuse.
 */
using System;
using System.Windows.Data;

using QuadeRex.Authentication;

namespace Ellevo.Windows.Controls.Data;

/// <summary>
///<see cref="IValueConverter">IValueConverter</see>
/// implementation that converts <see cref="PasswordSaveMethod"/> to its integer
/// representation and vice versa.
/// </summary>
[ValueConversion(typeof(PasswordSaveMethod), typeof(int))]
public sealed class CredentialsConverter : IValueConverter {
    public static readonly CredentialsConverter Default = new CredentialsConverter();

    #region IValueConverter
    public object Convert(object value, Type targetType, object parameter,
                          System.Globalization.CultureInfo culture) {
        // The unboxing cast throws when value is null or holds any other boxed type; targetType,
        // parameter and culture are ignored.
        PasswordSaveMethod typedValue = (PasswordSaveMethod) value;
        return (int) typedValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture) {
        // Any boxed int converts back, even one that matches no named PasswordSaveMethod member.
        int typedValue = (int) value;
        return (PasswordSaveMethod) typedValue;
    }
    #endregion
}
