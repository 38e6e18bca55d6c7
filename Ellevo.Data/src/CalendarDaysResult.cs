using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Calendar days result.
    /// </summary>
    public interface CalendarDaysResult : SynchronizedResult<ReadOnlyArray<CalendarDayInfo>>
    {
        /// <summary>
        /// Returns calendar that results correspond to.
        /// </summary>
        CalendarEntity CalendarSymbol { get; }

        /// <summary>
        /// Returns start date of the range that results correspond to.
        /// </summary>
        Date StartDate { get; }

        /// <summary>
        /// Returns inclusive end date of the range that results correspond to.
        /// </summary>
        Date EndDate { get; }
    }
}
