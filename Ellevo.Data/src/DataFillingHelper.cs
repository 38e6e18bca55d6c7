/*
 * Steps dates forward or backward and counts the dates between two days under a fill frequency.
 * Business skips Saturday and Sunday, SixDay skips Sunday, and Daily skips nothing.
 */
using System;
using QuadeRex;

namespace Ellevo.Data;

public static class DataFillingHelper
{
    /// <summary>
    /// The default arm covers SixDay, and Business on days other than Friday, and adds 2 only on
    /// Saturday. Saturday therefore goes to Monday under both, and Sunday goes to Monday under
    /// Business.
    /// </summary>
    public static DateTime GetNextDate(DateTime dt, DataFillingFrequency frequency)
    {
        return frequency switch
        {
            DataFillingFrequency.Business when dt.DayOfWeek == DayOfWeek.Friday => dt.AddDays(3), // Skip Sat/Sun
            DataFillingFrequency.Daily => dt.AddDays(1),
           _ => dt.AddDays(dt.DayOfWeek == DayOfWeek.Saturday ? 2 : 1),
        };
    }

    public static DateTime GetPreviousDate(DateTime dt, DataFillingFrequency frequency)
    {
        switch (frequency)
        {
        // Monday and Sunday go back to Friday, and Saturday goes back one day, also to Friday.
        case DataFillingFrequency.Business:
            // Step back to skip weekends
            return dt.DayOfWeek switch {
               DayOfWeek.Monday => dt.AddDays(-3),
               DayOfWeek.Sunday => dt.AddDays(-2),
               _                => dt.AddDays(-1),
            };

        case DataFillingFrequency.SixDay:
            // Step back to skip Sundays
            return dt.DayOfWeek == DayOfWeek.Monday ? dt.AddDays(-2) : dt.AddDays(-1);

        default:
            return dt.AddDays(-1);
        }
    }

    /// <summary>
    /// Counts the dates strictly between first and last, excluding both ends. For example, Business
    /// from a Friday to the next Tuesday counts only Monday, giving 1, and Daily from Monday to
    /// Wednesday gives 1.
    /// </summary>
    public static int GetNumberOfDaysBetween(DateTime first, DateTime last, DataFillingFrequency frequency)
    {
        if (first >= last) return 0;

        return frequency switch {
            DataFillingFrequency.Business => GetNumberOfDaysBetween(first, last, DateTimeHelpers.IsWeekday),
            DataFillingFrequency.SixDay   => GetNumberOfDaysBetween(first, last, dt => dt.DayOfWeek != DayOfWeek.Sunday),
            _                             => (last - first).Days - 1,
        };
    }

    private static int GetNumberOfDaysBetween(DateTime first, DateTime last, Func<DateTime, bool> condition)
    {
        int gap = 0;

        while (true)
        {
            first = first.AddDays(1);
            if (first >= last) break;

            if (condition(first)) ++gap;
        }

        return gap;
    }
}
