using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Exposes stand-alone calendars.
    /// </summary>
    public interface CalendarsFacet : MarketConnection
    {
        /// <summary>
        /// Returns all available calendars.
        /// </summary>
        SynchronizedResult<ReadOnlyArray<CalendarInfo>> GetCalendars();

        /// <summary>
        /// Returns all available rollover calendars.
        /// </summary>
        SynchronizedResult<ReadOnlyArray<CalendarInfo>> GetRolloverCalendars();

        /// <summary>
        /// Returns calendar days within specific time range.
        /// </summary>
        /// <param name="calendarSymbol">calendar</param>
        /// <param name="startDate">inclusive start date</param>
        /// <param name="endDate">inclusive end date</param>
        /// <returns></returns>
        CalendarDaysResult GetCalendarDays(CalendarEntity calendarSymbol, Date startDate, Date endDate);
    }
}
