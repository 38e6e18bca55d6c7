/*
 * Compares and range-checks full timestamps, inclusive at both ends, so 10:00 falls within
 * 09:30–10:00; a null end leaves the range open.
 */
using System.Collections.Generic;
using QuadeRex;

namespace Storm
{
    public class IntradayDateComparer : IDateComparer
    {
        public bool FallsWithinRange(System.DateTime targetDate, System.DateTime fromDate, System.DateTime? toDate)
        {
            return (targetDate >= fromDate) && (!toDate.HasValue || targetDate <= toDate.Value);
        }

        public int Compare(System.DateTime barDate, System.DateTime targetDate)
        {
            return Comparer<System.DateTime>.Default.Compare(barDate, targetDate);
        }
    }
}
