using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A daily series over bars the caller already holds: loaded from the start, it never changes.
    /// </summary>
    public abstract class SimpleTimeSeries<BarType> : TimeSeries
        where BarType : IStandardDailyBar
    {
        protected readonly List<BarType> _bars;
        private readonly TimeLine _timeLine = new DailyTimeLine(DaysOfWeek.Weekdays);

        protected SimpleTimeSeries(BarType bar)
            : this(new[] { bar })
        {
        }

        protected SimpleTimeSeries(IEnumerable<BarType> bars)
        {
            _bars = bars.Where(bar => bar.TradeDate.HasValue).OrderBy(bar => bar.TradeDate.Value).ToList();
        }

        public abstract IEnumerable<Field> AvailableFields { get; }

        public Field DefaultField => Fields.Close;

        protected abstract Iterator<FieldReader> GetIterator(int position);

        public Iterator<FieldReader> GetIterator() => GetIterator(-1);

        public Iterator<FieldReader> From(DateTime dt) => GetIterator(_bars.FindLastIndex(bar => bar.TradeDate.Value.Date <= dt));

        public TimeLine TimeLine => _timeLine;

        public bool IsInitialized => true;

        public SynchronizationStatus Status => SynchronizationStatus.Stable;

        public string ErrorMessage => null;

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized { add { } remove { } }

        public event EventHandler<TimeSeriesChangedEventArgs> Changed { add { } remove { } }

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged { add { } remove { } }

        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public IEnumerator<FieldReader> GetEnumerator() => GetIterator();

        IEnumerator IEnumerable.GetEnumerator() => GetIterator();

        public void Dispose()
        {
        }
    }
}
