/*
 * Carries the time series whose fields changed as the payload of a FieldsChanged event.
 */
using System;

namespace Ellevo.Data
{
    public class FieldsChangedEventArgs : EventArgs
    {
        public FieldsChangedEventArgs(TimeSeries timeSeries)
        {
            TimeSeries = timeSeries;
        }

        public TimeSeries TimeSeries { get; private set; }
    }
}
