using System;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Daily time line on the given days of the week; it grows to the last day a series includes.
    /// </summary>
    public class DailyTimeLine : StreamTimeLine
    {
        public DailyTimeLine(DaysOfWeek days = DaysOfWeek.Default)
            : base(new DailyDateStream(days), Aggregation.Daily)
        {
        }

        public void Include(DateTime time)
        {
            var day = Stream.Normalize(time);
            if (day > LastTime)
                LastTime = day;
        }
    }
}
