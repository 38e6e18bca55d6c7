/*
 * Wraps an optional number and renders it as culture-neutral text, or null when there is no
 * number.
 */
using System.Globalization;

namespace Storm.Layout
{
    public class DoubleValue: WithValue
    {
        private readonly double? _value;

        public DoubleValue(double? value)
        {
            _value = value;
        }

        /// <summary>
        /// InvariantCulture keeps the decimal separator a dot whatever the machine's locale.
        /// </summary>
        public string Value
            => _value == null
                ? null
                : _value.Value.ToString(CultureInfo.InvariantCulture);
    }
}
