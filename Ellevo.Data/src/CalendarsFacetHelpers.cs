/*
 * Extension helpers over CalendarsFacet. They widen whole years into a date range for
 * GetCalendarDays, and they let a CalendarDaysResult be awaited. Awaiting one yields the read-only
 * array of CalendarDayInfo values through a SynchronizedResultAwaiter.
 */
#nullable enable

using System;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    using static SynchronizedResultHelpers;

    public static class CalendarsFacetHelpers
    {
        public static CalendarDaysResult GetCalendarDays(this CalendarsFacet calendarsFacet, CalendarEntity calendarSymbol, int startYear)
        {
            // The end year is the current year from the local clock, so the range runs to 31
            // December of this year.
            return GetCalendarDays(calendarsFacet, calendarSymbol, startYear, DateTime.Today.Year);
        }

        public static CalendarDaysResult GetCalendarDays(this CalendarsFacet calendarsFacet, CalendarEntity calendarSymbol, int startYear, int endYear)
        {
            ExceptionHelpers.ThrowIfNullReference(calendarsFacet, nameof(calendarsFacet));
            // Whole years are covered inclusively: 1 January of startYear through 31 December of
            // endYear.
            return calendarsFacet.GetCalendarDays(calendarSymbol, new Date(startYear, 1, 1), new Date(endYear, 12, 31));
        }

        public static SynchronizedResultAwaiter<ReadOnlyArray<CalendarDayInfo>> GetAwaiter(this CalendarDaysResult calendarDays)
        {
            // Supplying GetAwaiter as an extension is what lets `await` be applied directly to a
            // CalendarDaysResult.
            return new SynchronizedResultAwaiter<ReadOnlyArray<CalendarDayInfo>>(calendarDays);
        }
    }
}
