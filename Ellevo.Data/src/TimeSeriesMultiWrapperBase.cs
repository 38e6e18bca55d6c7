/*
 * Combines several time series behind one TimeSeriesMultiWrapper and leaves time line, fields and
 * iteration to derived classes. Status and error message are aggregated over all wrapped series,
 * and the wrapper counts as initialized only once each of them is. Each public event subscribes to
 * the wrapped series lazily when its first handler arrives and unsubscribes when its last handler
 * leaves. The stub handlers forward only while the object is alive and the sender is still a
 * wrapped series. Dispose moves through a three-step state, detaches from every wrapped series and
 * disposes all of them.
 */
using QuadeRex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Ellevo.Data
{
    /// <summary>
    /// Base class for building TimeSeries wrapper class of multiple TimeSeries objects
    /// </summary>
    public abstract class TimeSeriesMultiWrapperBase : TimeSeriesMultiWrapper
    {
        /// <summary>
        /// 0 while alive, 1 while Dispose(bool) runs, and 2 once Dispose has finished, even if it
        /// threw.
        /// </summary>
        private int _disposeState;

        /// <summary>
        /// Private array made once in the constructor; its length is never zero.
        /// </summary>
        private readonly TimeSeries[] _real;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeSeriesMultiWrapperBase"/>.
        /// </summary>
        /// <param name="real">Array of "real" objects to wrap. Cannot be empty.</param>
        /// <exception cref="ArgumentNullException"><paramref name="real"/> cannot be null.</exception>
        /// <exception cref="ArgumentException"><paramref name="real"/> cannot be empty.</exception>
        protected TimeSeriesMultiWrapperBase(IEnumerable<TimeSeries> real)
        {
            // ToArray takes a snapshot, so later changes to the caller's sequence do not change
            // which series are wrapped.
            var realArray = real?.ToArray() ?? throw new ArgumentNullException(nameof(real));
            _real = realArray;
            if (_real.Length == 0)
            {
                throw new ArgumentException("No time series available for wrapping.");
            }
        }

        /// <summary>
        /// Gets the internal wrapped time series
        /// </summary>
        protected internal TimeSeries[] RealInternal
        {
            // Returns the array itself, not a copy.
            get { return _real; }
        }

        /// <summary>
        /// Gets the wrapped time series.
        /// </summary>
        public IEnumerable<TimeSeries> Real
        {
            // Same array instance as RealInternal, exposed only as a sequence.
            get { return _real; }
        }

        /// <summary>
        /// Gets a flag whether object was disposed
        /// </summary>
        public bool IsDisposed
        {
            get { return _disposeState >= 2; }
        }

        /// <summary>
        /// True only while Dispose(bool) is running.
        /// </summary>
        public bool IsDisposing
        {
            get { return _disposeState == 1; }
        }

        /// <summary>
        /// Gets a flag whether object is alive. After dispose is done or being done, this returns false
        /// </summary>
        protected bool IsAlive
        {
            get { return _disposeState == 0; }
        }

        /// <summary>
        /// Gets aggregated status of wrapped timeseries.
        /// </summary>
        public virtual SynchronizationStatus Status
        {
            get
            {
                // Once dispose has started, Error is reported whatever the wrapped series say.
                if (IsAlive == false)
                {
                    return SynchronizationStatus.Error;
                }
                // Array covariance lets the TimeSeries array be passed as
                // WithSynchronizationStatus[] without copying.
                WithSynchronizationStatus[] statusItems = _real;
                return WithSynchronizationStatusHelpers.GetAggregatedStatus(statusItems);
            }
        }

        /// <summary>
        /// Gets aggregated error message of wrapped timeseries.
        /// </summary>
        public virtual string ErrorMessage
        {
            get
            {
                if (IsAlive == false)
                {
                    return "Object disposed.";
                }
                WithSynchronizationStatus[] statusItems = _real;
                return WithSynchronizationStatusHelpers.GetAggregatedErrorMessage(statusItems);
            }
        }

        /// <summary>
        /// Gets a flag whether object initializing has been done
        /// </summary>
        public bool IsInitialized
        {
            // Recomputed on each read and true only when every wrapped series is initialized.
            get { return AllTimeSeriesAreInitialized(); }
        }

        public abstract TimeLine TimeLine { get; }

        public abstract Field DefaultField { get; }

        public abstract IEnumerable<Field> AvailableFields { get; }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized
        {
            add
            {
                // Handlers added after dispose has started are silently dropped. The wrapped
                // series are hooked before the first handler is stored.
                if (IsAlive)
                {
                    if (_initialized == null)
                    {
                        OnFirstInitializedEventHandlerAdded();
                    }
                    _initialized += value;
                }
            }
            remove
            {
                // Removing the last handler detaches from the wrapped series. Removal still works
                // after dispose.
                _initialized -= value;
                if (_initialized == null)
                {
                    OnLastInitializedEventHandlerRemoved();
                }
            }
        }

        /// <summary>
        /// Called externaly when first handler is added to frontend event.
        /// </summary>
        protected virtual void OnFirstInitializedEventHandlerAdded()
        {
            // If all series are already initialized, nothing is left to wait for, so no
            // subscription is made and a new handler will not hear of past initialization.
            if (IsAlive == false || IsInitialized)
            {
                return;
            }

            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].Initialized += OnRealInitializedStub;
            }
        }

        /// <summary>
        /// Called externaly when last handler is removed from frontend event.
        /// </summary>
        protected virtual void OnLastInitializedEventHandlerRemoved()
        {
            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].SafeRemoveHandler(OnRealInitializedStub);
            }
        }

        /// <summary>
        /// Forwards only while alive and only for a sender that is one of the wrapped series. Any
        /// other sender is detached from this stub, so stale subscriptions remove themselves on
        /// their next event.
        /// </summary>
        private void OnRealInitializedStub(object sender, TimeSeriesChangedEventArgs e)
        {
            if (IsAlive && _real.Contains((TimeSeries)sender))
            {
                OnRealInitialized();
            }
            else if (sender is TimeSeries timeSeries)
            {
                timeSeries.Initialized -= OnRealInitializedStub;
            }
        }

        /// <summary>
        /// Called internally when wrapped time series initialized.
        /// </summary>
        protected virtual void OnRealInitialized()
        {
            // Each wrapped series reports separately, and the event is raised only if all are
            // initialized at that moment. With three series initializing one after another, the
            // first two reports raise nothing and the third raises the event.
            if (IsInitialized)
            {
                _initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }
        }

        /// <summary>
        /// Checks whether all wrapped time series are initialized.
        /// </summary>
        private bool AllTimeSeriesAreInitialized()
        {
            foreach (var ts in _real)
            {
                if (ts.IsInitialized == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called externaly when first handler is added to frontend event
        /// </summary>
        protected virtual void OnFirstChangedEventHandlerAdded()
        {
            if (IsAlive == false)
            {
                return;
            }

            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].Changed += OnRealChangedStub;
            }
        }

        /// <summary>
        /// Called externaly when last handler is removed from frontend event
        /// </summary>
        protected virtual void OnLastChangedEventHandlerRemoved()
        {
            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].SafeRemoveHandler(OnRealChangedStub);
            }
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Changed
        {
            add
            {
                // Same lazy hook-up as Initialized, but the first handler always subscribes
                // because changes keep arriving after initialization.
                if (IsAlive)
                {
                    if (_changed == null)
                    {
                        OnFirstChangedEventHandlerAdded();
                    }
                    _changed += value;
                }
            }
            remove
            {
                _changed -= value;
                if (_changed == null)
                {
                    OnLastChangedEventHandlerRemoved();
                }
            }
        }

        /// <summary>
        /// Called externaly when first handler is added to frontend event.
        /// </summary>
        protected virtual void OnFirstFieldsChangedEventHandlerAdded()
        {
            if (IsAlive == false)
            {
                return;
            }

            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].FieldsChanged += OnRealFieldsChangedStub;
            }
        }

        /// <summary>
        /// Called externaly when last handler is removed from frontend event.
        /// </summary>
        protected virtual void OnLastFieldsChangedEventHandlerRemoved()
        {
            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].SafeRemoveHandler(OnRealFieldsChangedStub);
            }
        }

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged
        {
            add
            {
                if (IsAlive)
                {
                    if (_fieldsChanged == null)
                    {
                        OnFirstFieldsChangedEventHandlerAdded();
                    }
                    _fieldsChanged += value;
                }
            }
            remove
            {
                _fieldsChanged -= value;
                if (_fieldsChanged == null)
                {
                    OnLastFieldsChangedEventHandlerRemoved();
                }
            }
        }

        /// <summary>
        /// Called externaly when first handler is added to frontend event.
        /// </summary>
        protected virtual void OnFirstPropertyChangedHandlerAdded()
        {
            if (IsAlive == false)
            {
                return;
            }

            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].PropertyChanged += OnRealPropertyChangedStub;
            }
        }

        /// <summary>
        /// Called externaly when last handler is removed from frontend event.
        /// </summary>
        protected virtual void OnLastPropertyChangedHandlerRemoved()
        {
            for (var i = 0; i < _real.Length; i++)
            {
                _real[i].SafeRemoveHandler(OnRealPropertyChangedStub);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (IsAlive)
                {
                    if (_propertyChanged == null)
                    {
                        OnFirstPropertyChangedHandlerAdded();
                    }
                    _propertyChanged += value;
                }
            }
            remove
            {
                _propertyChanged -= value;
                if (_propertyChanged == null)
                {
                    OnLastPropertyChangedHandlerRemoved();
                }
            }
        }

        /// <summary>
        /// Re-raises with this wrapper as the source while keeping the wrapped series' range.
        /// </summary>
        protected virtual void OnRealChanged(TimeSeriesChangedEventArgs e)
        {
            _changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, e.From, e.To));
        }

        private void OnRealChangedStub(object sender, TimeSeriesChangedEventArgs e)
        {
            if (IsAlive && _real.Contains((TimeSeries)sender))
            {
                OnRealChanged(e);
            }
            else if (sender is TimeSeries timeSeries)
            {
                timeSeries.Changed -= OnRealChangedStub;
            }
        }

        /// <summary>
        /// Builds new arguments with this wrapper as the source; the incoming arguments are not
        /// passed on.
        /// </summary>
        protected virtual void OnRealFieldsChanged(FieldsChangedEventArgs e)
        {
            _fieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
        }

        private void OnRealFieldsChangedStub(object sender, FieldsChangedEventArgs e)
        {
            if (IsAlive && _real.Contains((TimeSeries)sender))
            {
                OnRealFieldsChanged(e);
            }
            else if (sender is TimeSeries timeSeries)
            {
                timeSeries.FieldsChanged -= OnRealFieldsChangedStub;
            }
        }

        /// <summary>
        /// Passes the wrapped series' arguments through unchanged, so the property name refers to
        /// the wrapped series' property.
        /// </summary>
        protected virtual void OnRealPropertyChanged(PropertyChangedEventArgs e)
        {
            _propertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Unlike the other stubs, a foreign sender is detached through INotifyPropertyChanged
        /// rather than through TimeSeries.
        /// </summary>
        private void OnRealPropertyChangedStub(object sender, PropertyChangedEventArgs e)
        {
            if (IsAlive && _real.Contains((TimeSeries)sender))
            {
                OnRealPropertyChanged(e);
            }
            else if (sender is INotifyPropertyChanged iNotifyPropertyChanged)
            {
                iNotifyPropertyChanged.PropertyChanged -= OnRealPropertyChangedStub;
            }
        }

        public virtual IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        public abstract Iterator<FieldReader> From(DateTime dt);

        public abstract Iterator<FieldReader> GetIterator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }

        /// <summary>
        /// Throws in any state other than alive, including while Dispose is running.
        /// </summary>
        protected void VerifyAccess()
        {
            if (_disposeState != 0)
            {
                throw new InvalidOperationException("Accessing disposed object.");
            }
        }

        /// <summary>
        /// Detaching and dropping subscribers comes first. The finally block disposes the wrapped
        /// series even if detaching throws, so this wrapper owns the series it wraps.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    for (var i = 0; i < _real.Length; i++)
                    {
                        var ts = _real[i];
                        ts.Initialized -= OnRealInitializedStub;
                        ts.Changed -= OnRealChangedStub;
                        ts.FieldsChanged -= OnRealFieldsChangedStub;
                        ts.PropertyChanged -= OnRealPropertyChangedStub;
                    }
                    _initialized = null;
                    _changed = null;
                    _fieldsChanged = null;
                    _propertyChanged = null;
                }
                finally
                {
                    for (var i = 0; i < _real.Length; i++)
                    {
                        _real[i].Dispose();
                    }
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this <see cref="TimeSeriesMultiWrapperBase"/>.
        /// </summary>
        public virtual void Dispose()
        {
            // The state becomes 1 before Dispose(bool) so that handler additions and event
            // forwarding stop during cleanup. It becomes 2 in finally so that a failing cleanup
            // still counts as disposed. A second call does nothing.
            if (_disposeState == 0)
            {
                try
                {
                    _disposeState = 1;
                    Dispose(true);
                }
                finally
                {
                    _disposeState = 2;
                }
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        /// <summary>
        /// Backing delegates for the public events. Null means no subscriber, which the add and
        /// remove accessors test to decide when to hook or unhook the wrapped series.
        /// </summary>
        private event PropertyChangedEventHandler _propertyChanged;
        private event EventHandler<TimeSeriesChangedEventArgs> _initialized;
        private event EventHandler<TimeSeriesChangedEventArgs> _changed;
        private event EventHandler<FieldsChangedEventArgs> _fieldsChanged;
    }
}
