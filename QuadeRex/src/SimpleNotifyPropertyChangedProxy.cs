using System.ComponentModel;
using System;

namespace QuadeRex
{
    /// <summary>
    /// Simple PropertyChanged event multiplexer.
    /// An existing <see cref="INotifyPropertyChanged"/> object is wrapped and
    /// its <see cref="INotifyPropertyChanged.PropertyChanged"/> event
    /// multicasted to local <see cref="PropertyChanged"/> event.
    /// </summary>
    /// <typeparam name="T">
    /// Type of the wrapped object. This type must implement <see cref="INotifyPropertyChanged"/>.
    /// </typeparam>
    /// <remarks>
    /// Use the <see cref="NotifyPropertyChangedProxy{TReal}"/> if you need a base class with
    /// complete <see cref="INotifyPropertyChanged"/> implementation.
    /// </remarks>
    public abstract class SimpleNotifyPropertyChangedProxy<T> : INotifyPropertyChanged
        where T : INotifyPropertyChanged
    {
        public T Real
        {
            get;
        }

        protected SimpleNotifyPropertyChangedProxy(T real)
        {
            if (real == null)
                throw new ArgumentNullException(nameof(real));
            Real = real;
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (_propertyChanged == null)
                    Real.PropertyChanged += OnRealPropertyChanged;
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
                if (_propertyChanged == null)
                    Real.PropertyChanged -= OnRealPropertyChanged;
            }
        }

        private void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _propertyChanged?.Invoke(this, e);
        }

        private PropertyChangedEventHandler _propertyChanged;
    }
}
