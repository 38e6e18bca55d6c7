/*
 * Wraps an optional boolean and exposes it through the WithValue Value property as the spreadsheet
 * literal TRUE or FALSE.
 */
using System;

namespace Storm.Layout
{
    /// <summary>
    /// Boolean value.
    /// </summary>
    public class BoolValue : WithValue
    {
        private readonly bool? _value;

        /// <summary>
        /// Create boolean value.
        /// </summary>
        /// <param name="value">Boolean to record.</param>
        public BoolValue(bool? value)
        {
            _value = value;
        }

        /// <summary>
        /// OK so this is how lazy values record their eventual value. It's a
        /// kind of best constructor pattern. The result is converted to a
        /// string becuase that allows booleans to be handled in the same way as
        /// fixed and varying strings.
        /// </summary>
        public string Value
        {
            get
            {
                // Comparing the nullable with true sends null down the false path, so an unset
                // flag renders as "FALSE", unlike LongValue, which returns null.
                if (_value == true)
                    return "TRUE";
                return "FALSE";
            }
        }
    }
}
