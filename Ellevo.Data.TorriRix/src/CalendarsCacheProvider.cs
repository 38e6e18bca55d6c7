/*
 * Creates caches for holiday or rollover calendars, each bound to the given connection and to its
 * own query factory. Every call returns a new, separate cache.
 */
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex.Strings;

namespace Ellevo.Data.TorriRix
{
    internal static partial class CalendarsCacheProvider
    {
        public static CalendarsCache GetHolidayCalendarsCache(IAvalancheConnection avalancheConnection)
        {
            return new CalendarsCache(avalancheConnection, MakeHolidayCalendarsQuery);
        }
        
        public static CalendarsCache GetRolloverCalendarsCache(IAvalancheConnection avalancheConnection)
        {
            return new CalendarsCache(avalancheConnection, MakeRolloverCalendarsQuery);
        }              

        /// <summary>
        /// Passes the symbol name, name, code and description through one access scope of the
        /// shared string cache. The scope is disposed once the CalendarInfo is built.
        /// </summary>
        private static CalendarInfo MakeCalendarInfo(string symbolName, CalendarType type, string name, string code, string description)
        {
            using (var stringCacheAccessor = SharedStringCache.Instance.BeginAccess())
            {
                return new CalendarInfo(new CalendarEntity(stringCacheAccessor.Get(symbolName), type), stringCacheAccessor.Get(name), stringCacheAccessor.Get(code), stringCacheAccessor.Get(description));
            }
        }
    }
}
