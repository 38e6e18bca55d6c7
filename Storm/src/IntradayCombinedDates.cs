/*
 * Keeps full timestamps through all three date hooks, so the shared timeline holds one entry per
 * distinct bar time instead of one per day, and both requested and returned dates stay in the
 * output timezone, unchanged.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using Ellevo.Data;

namespace Storm
{
    class IntradayCombinedDates : CombinedDates<IntradayHistoryBar>
    {
        public IntradayCombinedDates(IEnumerable<HistoryStorage<IntradayHistoryBar>> storages, Func<DateTime?, bool> noTodayFilter)
            : base(storages, noTodayFilter)
        {

        }

        protected override DateTime ConvertToUniversalTime(DateTime date)
        {
            // No need to convert the requested date to universal time because the time is relative to the output timezone
            return date;
        }

        protected override DateTime? FormatDate(DateTime? date)
        {
            // Don't reformat for intraday, we want it to be relative to the output timezone
            return date;
        }

        protected override DateTime ConvertToStorageTime(DateTime date)
        {
            // Nothing needs to change for intraday bars in storage
            return date;
        }
    }
}
