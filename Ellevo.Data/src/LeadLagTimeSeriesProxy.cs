/*
 * Presents a wrapped TimeSeries with its rows shifted by lead/lag options, and hands out every
 * iterator as a LeadLagIterator over the wrapped series. For calendar days or weeks, the requested
 * start time is moved back by the period count before positioning. For quoted days, the iterator
 * is stepped to the last row at or before the requested time. Events from the wrapped series are
 * re-raised with this proxy as sender, and change ranges are first translated through
 * LeadLagIterator. Dispose detaches the handlers and disposes the wrapped series, after which From
 * and GetIterator throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;

namespace Ellevo.Data
{
    public class LeadLagTimeSeriesProxy : TimeSeries, WithFields, IDisposable, Iterable<FieldReader>, WithSynchronizationStatus, ITimeSeriesProxy
    {
        private TimeSeries _real;
        private LeadLagOptions _options;
        /// <summary>
        /// Newest translated change time seen so far, seeded in the constructor from the wrapped
        /// series' last row, or MinValue when it has no rows.
        /// </summary>
        private DateTime _last;
        private bool _disposed;

        private LeadLagTimeSeriesProxy(TimeSeries real, LeadLagOptions options)
        {
            _real = real;
            _options = options;

            _real.Initialized += OnInitialized;
            _real.Changed += OnChanged;
            _real.PropertyChanged += OnPropertyChanged;
            _real.FieldsChanged += OnFieldsChanged;

            // From(MaxValue) positions at the end of the series; an iterator still on its head
            // means there are no rows to read a time from.
            var head = _real.From(DateTime.MaxValue);
            _last = head.IsOnHead ? DateTime.MinValue : head.Current.Time;
        }

        /// <summary>
        /// Chosen by Make only when the wrapped series yields a field-set id provider, so callers
        /// can type-test the proxy for WithFieldSetId exactly as they could the wrapped series.
        /// </summary>
        private sealed class WithFieldSetIdImpl : LeadLagTimeSeriesProxy, WithFieldSetId
        {
            readonly WithFieldSetId _idProvider;
            public WithFieldSetIdImpl(TimeSeries real, LeadLagOptions options, WithFieldSetId fieldSetIdProvider)
                : base(real, options)
            {
                _idProvider = fieldSetIdProvider ?? throw new ArgumentNullException(nameof(fieldSetIdProvider));
            }

            FieldSetId WithFieldSetId.Id => _idProvider.Id;
        }

        public static LeadLagTimeSeriesProxy Make(TimeSeries timeSeries, LeadLagOptions leadLagOptions)
        {
            WithFieldSetId idProvider = timeSeries.TryGetWithFieldSetId();
            if (idProvider != null)
            {
                return new WithFieldSetIdImpl(timeSeries, leadLagOptions, idProvider);
            }
            return new LeadLagTimeSeriesProxy(timeSeries, leadLagOptions);
        }

        public TimeSeries Real
        {
            get { return _real; }
        }

        private void OnInitialized(object sender, TimeSeriesChangedEventArgs e)
        {
            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
        }

        private void OnChanged(object sender, TimeSeriesChangedEventArgs args)
        {
            if (Changed == null)
                return;

            if (args.Reset)
            {
                Changed(this, new TimeSeriesChangedEventArgs(this));
                return;
            }

            var from = args.From;
            var to = args.To;
            // Both bounds are mapped through a LeadLagIterator so listeners receive times in the
            // proxy's shifted frame rather than the wrapped series' frame.
            var fromIterator = new LeadLagIterator(_real.From(from), _options);
            var toIterator = new LeadLagIterator(_real.From(to), _options);
            from = fromIterator.Current.Time;
            to = toIterator.Current.Time;

            // A change reaching past every earlier one advances _last; in quoted-day mode it is
            // also widened to MinValue..MaxValue, so listeners refresh the whole series.
            if (to > _last)
            {
                _last = to;
                if (_options.Type == LeadLagType.QuotedDays)
                {
                    from = DateTime.MinValue;
                    to = DateTime.MaxValue;
                }
            }

            Changed(this, new TimeSeriesChangedEventArgs(this, from, to));
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        private void OnFieldsChanged(object sender, FieldsChangedEventArgs args)
        {
            FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
        }

        public TimeLine TimeLine
        {
            get { return _real.TimeLine; }
        }

        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LeadLagTimeSeriesProxy));

            if (_options.Type == LeadLagType.QuotedDays)
                return GetIteratorForQuotedDays(dt);

            // The MinValue and MaxValue sentinels are passed through unshifted, because AddDays
            // with a negative amount on MinValue would throw. With Weeks and Periods = 2, dt moves
            // back 14 days.
            if (dt != DateTime.MinValue && dt != DateTime.MaxValue)
            {
                if (_options.Type == LeadLagType.CalendarDays)
                    dt = dt.AddDays(- _options.Periods);
                else if (_options.Type == LeadLagType.Weeks)
                    dt = dt.AddDays(- 7 * _options.Periods);
            }
            return new LeadLagIterator(_real.From(dt), _options);
        }

        public IEnumerable<Field> AvailableFields
        {
            get { return _real.AvailableFields; }
        }

        public Field DefaultField
        {
            get { return _real.DefaultField; }
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        public bool IsInitialized => _real.IsInitialized;

        /// <summary>
        /// Repeated calls return early, and each handler is detached before disposal. The proxy
        /// owns the wrapped series and disposes it along with itself.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            Initialized = null;
            Changed = null;
            FieldsChanged = null;
            PropertyChanged = null;

            _real.Initialized -= OnInitialized;
            _real.Changed -= OnChanged;
            _real.FieldsChanged -= OnFieldsChanged;
            _real.PropertyChanged -= OnPropertyChanged;
            _real.Dispose();

            _real = null;

            _disposed = true;
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LeadLagTimeSeriesProxy));
            return new LeadLagIterator(_real.GetIterator(), _options);
        }

        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }

        public SynchronizationStatus Status => _real.Status;
        public string ErrorMessage => _real.ErrorMessage;

        /// <summary>
        /// An iterator still on its head that cannot move to a first row means the series is empty,
        /// and it is returned as is. Otherwise the search steps backward when the current row is
        /// after dt, and forward otherwise.
        /// </summary>
        private Iterator<FieldReader> GetIteratorForQuotedDays(DateTime dt)
        {
            var iterator = new LeadLagIterator(_real.From(dt), _options);
            if (iterator.IsOnHead && !iterator.MoveNext())
                return iterator;
            if (iterator.Current.Time > dt)
                return AdvanceBackward(iterator, dt);
            return AdvanceForward(iterator, dt);
        }

        /// <summary>
        /// Returns at the first row, moving back, whose time is at or before dt. If none exists,
        /// the iterator is left wherever the failed MovePrev put it.
        /// </summary>
        private Iterator<FieldReader> AdvanceBackward(Iterator<FieldReader> iterator, DateTime dt)
        {
            do
            {
                if (iterator.Current.Time <= dt)
                    return iterator;
            } while (iterator.MovePrev());
            return iterator;
        }

        /// <summary>
        /// An exact match is returned as is. Overshooting dt steps back one row, so the result is
        /// the last row before dt. Running off the end leaves the iterator where the failed
        /// MoveNext put it.
        /// </summary>
        private Iterator<FieldReader> AdvanceForward(Iterator<FieldReader> iterator, DateTime dt)
        {
            do
            {
                if (iterator.Current.Time == dt)
                    return iterator;
                if (iterator.Current.Time > dt)
                {
                    iterator.MovePrev();
                    return iterator;
                }
            } while (iterator.MoveNext());
            return iterator;
        }
    }
}
