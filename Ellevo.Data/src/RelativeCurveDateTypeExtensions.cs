/*
 * Moves a date back by a count of days, weeks, months or years, turning a relative offset into an
 * actual date earlier than or equal to the given date.
 */
using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public static class RelativeCurveDateTypeExtensions
    {
        public static DateTime GetEffectiveDate(this RelativeCurveDateType type, DateTime date, int periods)
        {
            // A negative count throws, so the result is never later than the input date.
            ExceptionHelpers.ThrowIfOutOfRange(periods, nameof(periods), 0, int.MaxValue);

            switch (type)
            {
                case RelativeCurveDateType.Days:
                    return date.AddDays(-periods);
                case RelativeCurveDateType.Weeks:
                    // A week is exactly seven days, so 2 weeks moves the date back 14 days.
                    return date.AddDays(-7 * periods);
                case RelativeCurveDateType.Months:
                    // AddMonths clamps the day to the target month's length, so the 31st minus one
                    // month into a 30-day month lands on the 30th.
                    return date.AddMonths(-periods);
                case RelativeCurveDateType.Years:
                    return date.AddYears(-periods);
                default:
                    throw new ArgumentException("Invalid relative curve date type.", nameof(type));
            }
        }
    }
}
