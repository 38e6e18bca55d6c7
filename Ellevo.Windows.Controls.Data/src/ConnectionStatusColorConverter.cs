/*
 * Turns a ConnectionStatus into a brush through a function fixed at construction. The constructor
 * is private, so GreenIfConnected is the only instance, and conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class ConnectionStatusColorConverter : IValueConverter
    {
        /// <summary>
        /// Only Disconnected gives red; Connected and every other status give green.
        /// </summary>
        public static readonly ConnectionStatusColorConverter GreenIfConnected = new ConnectionStatusColorConverter( value => 
                value switch {
                        ConnectionStatus.Connected => Brushes.Green,
                        ConnectionStatus.Disconnected => Brushes.Red,
                        _ => Brushes.Green,
                    } );

        private readonly Func<ConnectionStatus, object> _converter;

        private ConnectionStatusColorConverter(Func<ConnectionStatus, object> converter)
        {
            _converter = converter;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values of other types, or null, yield UnsetValue, so the binding falls back to its
            // fallback or default value.
            if (value is ConnectionStatus status)
            {
                return _converter(status);
            }

            return DependencyProperty.UnsetValue;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
