/*
 * Finds workdays, meaning dates that pass IsWeekday and are not in the supplied holiday set.
 * Holidays are stored as date parts only, and both public methods strip the time from their input.
 * The time of day therefore never affects the holiday lookup, and results are always at midnight.
 */
using QuadeRex;
using QuadeRex.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Data
{
    public class HolidayCalendar
    {
        private readonly HashSet<DateTime> _holidays;

        public HolidayCalendar(IEnumerable<DateTime> holidays)
        {
            ExceptionHelpers.ThrowIfNull(holidays, nameof(holidays));

            // Duplicate holidays collapse into one entry, and an empty sequence simply means no
            // holidays.
            _holidays = new HashSet<DateTime>(holidays.Select(dt => dt.Date));
        }

        public DateTime NextWorkday(DateTime dt, int offset)
        {
            return AddWorkdays(dt.Date, offset, 1);
        }

        public DateTime PreviousWorkday(DateTime dt, int offset)
        {
            return AddWorkdays(dt.Date, offset, -1);
        }

        private bool IsWorkday(DateTime dt)
        {
            return dt.IsWeekday() && !_holidays.Contains(dt);
        }

        /// <summary>
        /// The start day counts as step zero, and only the size of offset matters; direction comes
        /// from step. Example with no holidays: Friday, offset 1, step 1. Friday is a workday, so
        /// absOffset drops from 1 to 0 without returning. Saturday and Sunday are skipped, and
        /// Monday returns. With offset 0, a workday start returns itself, and a non-workday start
        /// returns the first workday reached.
        /// </summary>
        private DateTime AddWorkdays(DateTime dt, int offset, int step)
        {
            int absOffset = Math.Abs(offset);
            while (true)
            {
                if (IsWorkday(dt))
                {
                    if (absOffset-- == 0)
                        return dt;
                }
                dt = dt.AddDays(step);
            }
        }
    }
}
