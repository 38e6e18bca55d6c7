using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Base of a <see cref="TimeSeries"/> derived from another one: it forwards the source's state and events as its own
    /// and disposes the source with itself. Derived classes give the fields and iterators.
    /// </summary>
    public abstract class TimeSeriesWrapperBase : TimeSeries, ITimeSeriesProxy
    {
        private const int Alive = 0, Disposing = 1, Disposed = 2;

        private TimeSeries _real;
        private int _disposeState;

        protected TimeSeriesWrapperBase(TimeSeries real)
        {
            _real = real ?? throw new ArgumentNullException(nameof(real));
            _real.Initialized += OnRealInitialized;
            _real.Changed += OnRealChanged;
            _real.FieldsChanged += OnRealFieldsChanged;
            _real.PropertyChanged += OnRealPropertyChanged;
        }

        public TimeSeries Real => _real;

        public bool IsAlive => _disposeState == Alive;
        public bool IsDisposing => _disposeState == Disposing;

        public virtual SynchronizationStatus Status => Real.Status;
        public virtual string ErrorMessage => Real.ErrorMessage;
        public virtual bool IsInitialized => Real.IsInitialized;
        public virtual TimeLine TimeLine => Real.TimeLine;
        public virtual Field DefaultField => Real.DefaultField;
        public virtual IEnumerable<Field> AvailableFields => Real.AvailableFields;

        public abstract Iterator<FieldReader> From(DateTime dateTime);
        public abstract Iterator<FieldReader> GetIterator();

        public IEnumerator<FieldReader> GetEnumerator() => GetIterator();
        IEnumerator IEnumerable.GetEnumerator() => GetIterator();

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void VerifyAccess()
        {
            if (!IsAlive)
                throw new ObjectDisposedException(GetType().Name);
        }

        protected virtual void OnSourceInitialized(TimeSeriesChangedEventArgs e) =>
            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this, e.From, e.To));

        protected virtual void OnSourceChanged(TimeSeriesChangedEventArgs e) =>
            Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, e.From, e.To));

        protected virtual void OnSourceFieldsChanged(FieldsChangedEventArgs e) =>
            FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));

        protected virtual void OnSourcePropertyChanged(PropertyChangedEventArgs e) =>
            PropertyChanged?.Invoke(this, e);

        private void OnRealInitialized(object sender, TimeSeriesChangedEventArgs e) => OnSourceInitialized(e);
        private void OnRealChanged(object sender, TimeSeriesChangedEventArgs e) => OnSourceChanged(e);
        private void OnRealFieldsChanged(object sender, FieldsChangedEventArgs e) => OnSourceFieldsChanged(e);
        private void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e) => OnSourcePropertyChanged(e);

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposeState, Disposing, Alive) != Alive)
                return;

            _real.Initialized -= OnRealInitialized;
            _real.Changed -= OnRealChanged;
            _real.FieldsChanged -= OnRealFieldsChanged;
            _real.PropertyChanged -= OnRealPropertyChanged;
            _real.Dispose();

            Initialized = null;
            Changed = null;
            FieldsChanged = null;
            PropertyChanged = null;
            _disposeState = Disposed;
        }
    }
}
