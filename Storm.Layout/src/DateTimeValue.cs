/*
 * Wraps an optional date and exposes it through the WithValue Value property as an OLE Automation
 * date number in invariant text, the serial form spreadsheets use for dates.
 */
using System;
using System.Globalization;

namespace Storm.Layout
{
    /// <summary>
    /// Date and time value
    /// </summary>
    public class DateTimeValue : WithValue
    {
        private readonly DateTime? _value;

        /// <summary>
        /// Create date and time value.
        /// </summary>
        /// <param name="value">Date and time to record.</param>
        public DateTimeValue(DateTime? value)
        {
            _value = value;
        }

        /// <summary>
        /// OK so this is how lazy values record their eventual value. It's a
        /// kind of best constructor pattern. The result is converted to a
        /// string becuase that allows dates to be handled in the same way as
        /// fixed and varying strings.
        /// </summary>
        public string Value
        {
            get
            {
                // ToOADate counts days from 30 December 1899 and stores the time of day as a
                // fraction, so noon on 1 January 2020 gives "43831.5". A null date gives an empty
                // string rather than null.
                return _value?.ToOADate().ToString(CultureInfo.InvariantCulture) ?? "";
            }
        }
    }
}
