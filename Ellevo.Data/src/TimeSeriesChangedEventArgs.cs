/*
 * Describes a change to a time series over the From..To range; the one-argument constructor uses
 * the full DateTime range, which Reset reports as a change to the whole series.
 */
using System;

namespace Ellevo.Data
{
    public class TimeSeriesChangedEventArgs : EventArgs
    {
        public TimeSeriesChangedEventArgs(TimeSeries timeSeries)
            : this(timeSeries, DateTime.MinValue, DateTime.MaxValue)
        {
        }

        public TimeSeriesChangedEventArgs(TimeSeries timeSeries, DateTime from, DateTime to)
        {
            TimeSeries = timeSeries;
            From = from;
            To = to;
        }

        public TimeSeries TimeSeries { get; private set; }
        public DateTime From { get; private set; }
        public DateTime To { get; private set; }
        public bool Reset
        {
            get { return From == DateTime.MinValue && To == DateTime.MaxValue; }
        }
    }
}
