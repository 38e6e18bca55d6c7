/*
 * Stands in for another time series held in Real, forwarding data access and status to it and
 * re-raising its Initialized, Changed, FieldsChanged and PropertyChanged events with itself as
 * sender and series. Setting Real moves the subscriptions to the new series, retargets the time
 * line and notifies listeners, so consumers can keep one proxy while the series behind it changes.
 * Without a Real it reports empty data, Synchronizing status and not initialized. Explicit
 * disposal detaches from and disposes Real, then calls the callback given at construction.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Strings;

namespace Ellevo.Data
{
    [DebuggerDisplay("{ToDebugString()}")]
    public class TimeSeriesProxy : TimeSeries, WithFields, ITimeSeriesProxy
    {
        /// <summary>
        /// Returned by From and GetIterator when there is no Real or Real returns a null iterator.
        /// </summary>
        protected static readonly Iterator<FieldReader> __emptyIterator = EmptyIterator<FieldReader>.Instance;

        private TimeSeries _real;
        /// <summary>
        /// TimeLine always returns this same object; only its Real is swapped through
        /// UnderlyingTimeLine, so holders of the time line follow the current series.
        /// </summary>
        private readonly TimeLineProxy _timeLine = new TimeLineProxy();
        private readonly Iterator<FieldReader> _emptyIterator = EmptyIterator<FieldReader>.Instance;

        /// <summary>
        /// 0 until Dispose first runs, then 1; switched atomically so the dispose body runs at most
        /// once.
        /// </summary>
        private int _disposeState;
        private readonly Action<TimeSeriesProxy> _callWhenDisposed;
        private EventHandler<TimeSeriesChangedEventArgs> _changed;
        
        /// <summary>
        /// Uses a fresh object as IdentityTag, so the tag is unique to this proxy.
        /// </summary>
        public TimeSeriesProxy(Aggregation aggregation, Action<TimeSeriesProxy> callWhenDisposed)
            : this(aggregation, new object(), callWhenDisposed)
        {
        }

        public TimeSeriesProxy(Aggregation aggregation, object identityTag, Action<TimeSeriesProxy> callWhenDisposed)
        {
            Aggregation = aggregation;
            IdentityTag = identityTag;
            _callWhenDisposed = callWhenDisposed;
            // With no Real yet, GetTimeLine(null) builds a time line from Aggregation with weeks
            // starting on Sunday.
            UnderlyingTimeLine = GetTimeLine(null);
        }

        ~TimeSeriesProxy()
        {
            // From the finalizer only the dispose flag is set; Real and the callback are left
            // untouched.
            Dispose(false);
        }
        
        public TimeSeries Real
        {
            get
            {
                return _real;
            }
            set
            {
                // Assigning the current series again does nothing, so no events fire and no
                // handler is attached twice.
                if (ReferenceEquals(value, _real))
                {
                    return;
                }

                // Remove their handlers
                if (_real != null)
                {
                    _real.Initialized -= OnRealInitialized;
                    _real.FieldsChanged -= OnRealFieldsChanged;
                    _real.Changed -= OnRealChanged;
                    _real.PropertyChanged -= OnRealPropertyChanged;
                }

                _real = value;

                if (_real != null)
                {
                    // An already initialized series is reported to this proxy's Initialized
                    // listeners at once, before subscribing, since its own Initialized may already
                    // have fired.
                    if (_real.IsInitialized)
                    {
                        OnRealInitialized(_real, new TimeSeriesChangedEventArgs(_real));
                    }

                    // Add our handler, so that we can receive a changed & fieldschanged event when necessary.
                    _real.Initialized += OnRealInitialized;
                    _real.FieldsChanged += OnRealFieldsChanged;
                    _real.Changed += OnRealChanged;
                    _real.PropertyChanged += OnRealPropertyChanged;
                }

                UnderlyingTimeLine = GetTimeLine(_real);

                // For a stable series listeners are told to refetch: the Changed args use the full
                // range, so Reset is true.
                if (_real.IsStable())
                {
                    FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
                    _changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                }

                // A null property name tells PropertyChanged listeners that every property may
                // have changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }

        protected void FirePropertyChanged(String name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        public Aggregation Aggregation { get; }

        public object IdentityTag { get; }

        public TimeLine TimeLine
        {
            get
            {
                return _timeLine;
            }
        }
        

        public IEnumerable<Field> AvailableFields => (_real as WithFields)?.AvailableFields ?? EmptyEnumerable<Field>.Instance;

        public virtual Field DefaultField => (_real as WithFields)?.DefaultField;

        /// <summary>
        /// A missing Real, or one without a synchronization status, reads as Synchronizing rather
        /// than Error.
        /// </summary>
        public virtual SynchronizationStatus Status => (_real as WithSynchronizationStatus)?.Status ?? SynchronizationStatus.Synchronizing;

        public virtual string ErrorMessage => (_real as WithSynchronizationStatus)?.ErrorMessage;

        protected TimeLine UnderlyingTimeLine
        {
            set
            {
                _timeLine.Real = value;
            }
        }



        public event EventHandler<TimeSeriesChangedEventArgs> Changed
        {
            add
            {
                bool noHandlers = _changed == null;

                _changed += value;

                // Example: with no handlers, adding one makes _changed non-null while noHandlers
                // is true, so OnFirstChangedHandlerAdded runs; a second add, or adding null, does
                // not run it.
                if ((_changed != null) & noHandlers)
                {
                    OnFirstChangedHandlerAdded();
                }
            }
            remove
            {
                bool hasHandlers = _changed != null;

                _changed -= value;

                // Runs OnLastChangedHandlerRemoved only when this removal takes the list from some
                // handlers to none.
                if ((_changed == null) & hasHandlers)
                {
                    OnLastChangedHandlerRemoved();
                }
            }
        }

        protected virtual void OnFirstChangedHandlerAdded()
        {
        }

        protected virtual void OnLastChangedHandlerRemoved()
        {
        }

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

        #region WithFields

        public virtual Iterator<FieldReader> From(DateTime dt)
        {
            return _real?.From(dt) ?? __emptyIterator;
        }

        public virtual Iterator<FieldReader> GetIterator()
        {
            return _real?.GetIterator() ?? __emptyIterator;
        }

        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }
        #endregion WithFields


        protected virtual void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        private void OnRealInitialized(object sender, TimeSeriesChangedEventArgs e)
        {
            // Re-wraps the args so listeners see the proxy as sender and series while keeping From
            // and To.
            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this, e.From, e.To));
        }

        protected virtual void OnRealChanged(object sender, TimeSeriesChangedEventArgs e)
        {
            var e2 = new TimeSeriesChangedEventArgs(this, e.From, e.To);
            _changed?.Invoke(this, e2);
        }

        private void OnRealFieldsChanged(object sender, FieldsChangedEventArgs e)
        {
            FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
        }
        
        protected virtual void OnTimeSeriesChanged(TimeSeriesChangedEventArgs args)
        {
            _changed?.Invoke(this, args);
        }

        protected virtual TimeLine GetTimeLine(TimeSeries timeSeries)
        {
            // No series, or a series without a time line, falls back to one derived from
            // Aggregation.
            TimeLine timeLine = timeSeries?.TimeLine;
            if (timeLine == null)
            {
                timeLine = TimeLineUtilities.GetTimeLine(Aggregation, DayOfWeek.Sunday);
            }
            return timeLine;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                if (disposing)
                {
                    // Handlers are removed before Real is disposed, and Real is cleared so later
                    // calls see no series.
                    if (_real != null)
                    {
                        _real.Initialized -= OnRealInitialized;
                        _real.FieldsChanged -= OnRealFieldsChanged;
                        _real.Changed -= OnRealChanged;
                        _real.PropertyChanged -= OnRealPropertyChanged;
                        _real.Dispose();
                        _real = null;
                    }
                    // The callback runs only on explicit disposal, after Real is released.
                    _callWhenDisposed(this);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsInitialized => _real?.IsInitialized ?? false;

        private string ToDebugString()
        {
            return $"{nameof(TimeSeriesProxy)} Real: {Real}";
        }
    }
}
