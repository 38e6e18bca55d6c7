using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm.Ui
{
    /// <summary>
    /// Represents the result for a single calendar
    /// </summary>
    public class CalendarResult
    {
        /// <summary>
        /// Create a new set of calendar results from the Storm fetch
        /// </summary>
        public CalendarResult(ReadOnlyArray<CalendarDayInfo> result, string name)
        {
            Days = result;
            Name = name;
        }

        /// <summary>
        /// The name of this calendar
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The calendar days in this calendar result
        /// </summary>
        public ReadOnlyArray<CalendarDayInfo> Days { get; }
    }
}
