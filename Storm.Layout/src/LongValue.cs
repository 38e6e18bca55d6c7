/*
 * Wraps an optional long and exposes it through the WithValue Value property as invariant-culture
 * text, so numbers are carried as strings like other values.
 */
using System.Globalization;

namespace Storm.Layout
{
    /// <summary>
    /// Long number value
    /// </summary>
    public class LongValue : WithValue
    {
        private readonly long? _value;

        /// <summary>
        /// Create long number value.
        /// </summary>
        /// <param name="value">Long number to record.</param>
        public LongValue(long? value)
        {
            _value = value;
        }

        /// <summary>
        /// OK so this is how lazy values record their eventual value. It's a
        /// kind of best constructor pattern. The result is converted to a
        /// string becuase that allows long to be handled in the same way as
        /// fixed and varying strings.
        /// </summary>
        public string Value
        {
            get
            {
                // A missing number yields null itself rather than empty text.
                if (_value == null) return null;
                // Invariant culture keeps the negative sign the same on any machine locale, so -42
                // always renders as "-42".
                return ((long)_value).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
