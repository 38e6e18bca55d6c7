using System;
using System.Globalization;

namespace Ellevo.Presentation
{
    public static class ConverterHelpers
    {
        public static double? TryGetDouble(object value)
        {
            switch (value)
            {
                case null: return null;
                case double d: return d;
                case string str: return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : (double?)null;
                case IConvertible convertible when !(value is bool) && !(value is char) && !(value is DateTime):
                    return convertible.ToDouble(CultureInfo.InvariantCulture);
                default: return null;
            }
        }
    }
}
