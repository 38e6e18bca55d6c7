/*
 * Compares and range-checks by calendar day only, ignoring time, inclusive at both ends; a bar at
 * 15:30 matches any target on that day.
 */
using System.Collections.Generic;
using QuadeRex;

namespace Storm
{
    public class HistoryDateComparer : IDateComparer
    {
        public bool FallsWithinRange(System.DateTime targetDate, System.DateTime fromDate, System.DateTime? toDate)
        {
            return (targetDate.Date >= fromDate.Date) && (!toDate.HasValue || targetDate.Date <= toDate.Value.Date);
        }

        public int Compare(System.DateTime barDate, System.DateTime targetDate)
        {
            return Comparer<System.DateTime>.Default.Compare(barDate.Date, targetDate.Date);
        }
    }
}
