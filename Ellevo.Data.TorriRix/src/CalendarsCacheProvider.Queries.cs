using System.Collections.Generic;
using Ellevo.Connectivity.AvalancheClient;

namespace Ellevo.Data.TorriRix
{
    internal static partial class CalendarsCacheProvider
    {
        // The holiday calendars (Prop.GetCalendars): a row per calendar.
        private static SynchronizedResult<IEnumerable<CalendarInfo>> MakeHolidayCalendarsQuery(IAvalancheConnection connection)
        {
            return AvalancheQueries.GetCalendars(connection)
                .Select(row => MakeCalendarInfo(row.Calendar, CalendarType.Holiday, row.Name, null, row.Description))
                .ToSynchronizedResult();
        }

        // The rollover calendars (Prop.GetRolloverCalendars): a row per calendar.
        private static SynchronizedResult<IEnumerable<CalendarInfo>> MakeRolloverCalendarsQuery(IAvalancheConnection connection)
        {
            return AvalancheQueries.GetRolloverCalendars(connection)
                .Select(row => MakeCalendarInfo(row.Calendar, CalendarType.Rollover, row.Name, null, row.Description))
                .ToSynchronizedResult();
        }
    }
}
