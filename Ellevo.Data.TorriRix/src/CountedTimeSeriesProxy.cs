/*
 * Wraps a TimeSeries in a reference-counted proxy that starts with one reference. When released,
 * the proxy unhooks its event forwarding, disposes the wrapped series and drops it. Make chooses a
 * subclass that also exposes a field-set id when the underlying series supplies one. While the
 * proxy is alive, it re-raises the underlying Initialized, Changed and PropertyChanged events with
 * itself as sender, and forwards reads and iteration. Members that check _disposed throw
 * ObjectDisposedException after release, and Real hands out the wrapped series directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Diagnostics;
using IRefCounted = QuadeRex.IRefCounted;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Some implementations of TimeSeries interface are exported across API boundary. Each such implementation requires certain resources to clean up correctly and must manage these resources in a dedicated dispose method.
    /// As a result each such implementation and its users need to make a difficult choice when working with API:
    ///  - "Shall I call Dispose and also risk calling it more than once?" or "Shall I ignore Dispose and risk leaking resources?" or correctly call Dispose method under any circumstance making application code hard and unobvious to read
    /// CountedTimeSeriesProxy aims to resolve this ambiguity and hide the Dispose method from the API users.
    /// Internally CountedTimeSeriesProxy
    ///  - holds exported TimeSeries implementation and takes care of calling required cleanup methods when necessary.
    ///  - maintains a reference count to control interactions with implementations.
    /// </summary>
    internal class CountedTimeSeriesProxy : RefCountedImpl, CountedTimeSeries, ITimeSeriesProxy
    {
        /// <summary>
        /// Returned by Make when the underlying series yields a WithFieldSetId; the id is read from
        /// that provider on every access, not cached.
        /// </summary>
        private sealed class WithFieldSetIdImpl : CountedTimeSeriesProxy, WithFieldSetId
        {
            private readonly WithFieldSetId _idProvider;

            public WithFieldSetIdImpl(TimeSeries underlyingTimeSeries, Action callOnDispose, ReleasingCallback releasingCallback, WithFieldSetId fieldSetIdProvider) :
                base(underlyingTimeSeries, callOnDispose, releasingCallback)
            {
                // A null provider is rejected here, though Make only calls this constructor with a
                // non-null one.
                _idProvider = fieldSetIdProvider ?? throw new ArgumentNullException(nameof(fieldSetIdProvider));
            }

            FieldSetId WithFieldSetId.Id
            {
                get { return _idProvider.Id; }
            }
        }

        /// <summary>
        /// If TryGetWithFieldSetId returns non-null, the result is a WithFieldSetIdImpl, otherwise
        /// a plain proxy; either way the base starts at a count of one, so the caller owns the
        /// first reference. Both callbacks are optional and passed to the base unchanged.
        /// </summary>
        public static CountedTimeSeriesProxy Make(TimeSeries underlyingTimeSeries, Action callOnDispose = null, ReleasingCallback releasingCallback = null)
        {
            var ts = underlyingTimeSeries.TryGetWithFieldSetId();
            if (ts != null)
            {
                return new WithFieldSetIdImpl(underlyingTimeSeries, callOnDispose, releasingCallback, ts);
            }

            return new CountedTimeSeriesProxy(underlyingTimeSeries, callOnDispose, releasingCallback);
        }

        /// <summary>
        /// Becomes null once released; checking _disposed first keeps the guarded members from
        /// dereferencing it.
        /// </summary>
        private TimeSeries _underlying;
        private bool _disposed;

        /// <summary>
        /// Private so that every instance is created through Make. The three handlers attached here
        /// give the underlying series references to this proxy, which is why OnReleased removes
        /// each of them.
        /// </summary>
        private CountedTimeSeriesProxy(TimeSeries underlyingTimeSeries, Action callOnDispose, ReleasingCallback releasingCallback) :
            base(callOnDispose, releasingCallback, startRefCount: 1)
        {
            _underlying = underlyingTimeSeries;

            _underlying.Initialized += OnUnderlyingInitialized;
            _underlying.Changed += OnUnderlyingChanged;
            _underlying.PropertyChanged += OnUnderlyingPropertyChanged;
        }

        #region Explicit proxy API (used in concrete and known domain classes of Data API)
        //--------------------------------------------------------------------------------------------------
        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(CountedTimeSeriesProxy));
            }

            return _underlying.From(dt);
        }

        public TimeSeries Real
        {
            get { return _underlying; }
        }

        #endregion


        #region WithFields interface implementation
        //--------------------------------------------------------------------------------------------------
        public IEnumerable<Field> AvailableFields
        {
            get { return ((WithFields) _underlying).AvailableFields; }
        }

        public Field DefaultField
        {
            get { return ((WithFields) _underlying).DefaultField; }
        }

        public TimeLine TimeLine
        {
            get { return _underlying.TimeLine; }
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Changed;

        #endregion

        #region Initialized event support
        //--------------------------------------------------------------------------------------------------
        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

        /// <summary>
        /// A fresh argument object naming the proxy is raised instead of forwarding e, so
        /// subscribers see the proxy, not the wrapped series, as both sender and series.
        /// </summary>
        private void OnUnderlyingInitialized(object sender, TimeSeriesChangedEventArgs e)
        {
            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
        }

        #endregion

        #region Changed event support


        private void OnUnderlyingChanged(object sender, TimeSeriesChangedEventArgs e)
        {
            Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
        }

        #endregion

        #region PropertyChanged event support
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnUnderlyingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any underlying property change is reported as all properties changed, so the
            // property name carried in e is not passed on.
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        #endregion

        #region FieldChanged event

        /// <summary>
        /// Add and remove discard the handler, so subscribers to this event are never called.
        /// </summary>
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged
        {
            add {}
            remove {}
        }

        #endregion

        #region RefCountedImpl methods implementation
        //--------------------------------------------------------------------------------------------------
        protected override void OnReleased()
        {
            // Makes a second release a no-op, so the underlying series is disposed at most once.
            if (_disposed)
            {
                return;
            }

            // Logged before teardown, while _underlying is still set and can be formatted.
            TraceExt.TraceInfo(nameof(CountedTimeSeriesProxy), $"Disposing. Reference count: {RefCount}. Underlying time series: {_underlying}");
            // Each handler is detached from the underlying series and the proxy's own event is
            // cleared, so neither side keeps the other's subscribers alive.
            _underlying.Initialized -= OnUnderlyingInitialized;
            Initialized = null;

            _underlying.Changed -= OnUnderlyingChanged;
            Changed = null;

            _underlying.PropertyChanged -= OnUnderlyingPropertyChanged;
            PropertyChanged = null;

            // The series is disposed before the field is nulled, and _disposed is set last.
            _underlying.Dispose();
            _underlying = null;
            _disposed = true;
        }
        #endregion

        #region Iterable & IEnumerable methods implementation
        //--------------------------------------------------------------------------------------------------
        public Iterator<FieldReader> GetIterator()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(CountedTimeSeriesProxy));
            }

            return _underlying.GetIterator();
        }

        public IEnumerator<FieldReader> GetEnumerator()
        {
            // Both enumerator entry points go through GetIterator so they share its disposed
            // check.
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }
        #endregion

        #region WithSynchronizationStatus
        //--------------------------------------------------------------------------------------------------
        public SynchronizationStatus Status
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(CountedTimeSeriesProxy));
                }

                // A direct cast, so an underlying series that does not implement
                // WithSynchronizationStatus raises InvalidCastException here.
                return ((WithSynchronizationStatus) _underlying).Status;
            }
        }

        public string ErrorMessage
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(CountedTimeSeriesProxy));
                }

                return ((WithSynchronizationStatus) _underlying).ErrorMessage;
            }
        }

        public bool IsInitialized => _underlying.IsInitialized;

        #endregion
    }
}
