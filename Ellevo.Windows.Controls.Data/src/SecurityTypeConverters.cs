/*
 * Exposes one-way converters that test a security type with a predicate from SecurityTypes and
 * return a boxed bool. Each instance wraps one predicate. The type string comes either directly
 * from a bound string or from the SecurityType field of a bound Quote.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public static class SecurityTypeConverters
    {
        public static IValueConverter IsFuture       { get; } = new IsSecurityType(SecurityTypes.IsFuture);
        public static IValueConverter IsFutureOption { get; } = new IsSecurityType(SecurityTypes.IsFutureOption);
        public static IValueConverter IsStockOption  { get; } = new IsSecurityType(SecurityTypes.IsStockOption);
        public static IValueConverter IsStock        { get; } = new IsSecurityType(SecurityTypes.IsStock);
        public static IValueConverter IsOption       { get; } = new IsSecurityType(SecurityTypes.IsOption);
        public static IValueConverter IsISO          { get; } = new IsSecurityType(SecurityTypes.IsISO);

        private sealed class IsSecurityType : IValueConverter
        {
            private readonly Func<string, bool> _match;

            public IsSecurityType(Func<string, bool> match)
            {
                _match = match;
            }

            object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // A string is used as is and a Quote has its field read; any other value, null
                // included, passes null to the predicate.
                var securityType = (value as string) ?? (value as Quote)?.Get<string>(Fields.SecurityType);

                // The predicate's result is boxed for the binding through BooleanBoxes.
                return BooleanBoxes.Box(_match(securityType));
            }
            object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
