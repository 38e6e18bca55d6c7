using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Snippets
{
    /// <summary>
    /// Provides a set of timezones that follows Windows timezone IDs.
    /// </summary>
    internal static class SystemTimeZones
    {
        /// <summary>
        /// Gets the specified time zone.
        /// </summary>
        public static TimeZoneInfo GetTimeZone(string id)
        {
            if (string.IsNullOrEmpty(id) || !_timeZones.TryGetValue(id, out TimeZoneInfo timeZone))
            {
                return _default;
            }
            return timeZone;
        }

        private static readonly Dictionary<string, TimeZoneInfo> _timeZones = TimeZoneInfo.GetSystemTimeZones().ToDictionary(timeZone => timeZone.Id);
        private static readonly TimeZoneInfo _default = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
    }
}
