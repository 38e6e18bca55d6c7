/*
 * For a local time in the repeated hour when clocks go back that isn't reported as daylight time,
 * moves the UTC result one hour earlier.
 */
using System;
using QuadeRex;

namespace Storm
{
    static class DateUtilities
    {
        public static DateTime ConvertToUniversalTime(DateTime localTime)
        {
            var result = localTime.ToUniversalTime();
            if (TimeZoneInfo.Local.IsAmbiguousTime(localTime) && localTime.IsDaylightSavingTime() == false)
            {
                result = result.AddHours(-1);
            }
            return result;
        }
    }
}
