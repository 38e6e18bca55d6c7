/*
 * Wraps one dependency property of one DependencyObject as a typed value that can be read, written
 * and watched, with a change event that passes the old and new values. The property descriptor's
 * value-changed hook is attached when the first handler subscribes and detached when the last one
 * leaves or on Dispose. The last value seen is cached so each notification can report what the
 * value was before.
 */
using System;
using System.ComponentModel;
using System.Windows;
using QuadeRex;

namespace Ellevo.Presentation
{
    public sealed class ActiveProperty<TInstance,TValue> : IPropertyValue<TValue>, IDisposable
        where TInstance: DependencyObject
    {
        public readonly TInstance Instance;
        public readonly DependencyProperty Property;
        private TValue _prevValue;
        public ActiveProperty(TInstance instance, DependencyProperty property)
        {
            Instance = instance;
            Property = property;
            // Captures the starting value so a later change has an old value to report.
            _prevValue = (TValue)instance.GetValue(property);
        }
        public ActiveProperty(TInstance instance, DependencyProperty property, PropertyChangedHandler valueChangedHandler)
            : this(instance,property)
        {
            ValueChanged += valueChangedHandler;
        }

        public TValue Value
        {
            get { return (TValue)Instance.GetValue(Property); }
            set { Instance.SetValue(Property,value); }
        }
        public delegate void PropertyChangedHandler(TInstance sender, TValue oldValue, TValue newValue);
        private DependencyPropertyDescriptor _descriptor;
        /// <summary>
        /// Created on first use and then cached, so remove and Dispose check the field, which stays
        /// null if no handler was ever added.
        /// </summary>
        public DependencyPropertyDescriptor Descriptor => _descriptor ?? (_descriptor = DependencyPropertyDescriptor.FromProperty(Property, typeof(TInstance)));

        private event PropertyChangedHandler _valueChanged;
        public event PropertyChangedHandler ValueChanged
        {
            add
            {
                if (_valueChanged == null)
                {
                    // Refreshes the cached value before hooking in, so the first notification does
                    // not report a value from construction time.
                    _prevValue = Value;
                    Descriptor.AddValueChanged(Instance, OnValueChanged);
                }
                _valueChanged += value;
            }
            remove
            {
                _valueChanged -= value;
                // Detaches only once the last handler is gone.
                if (_valueChanged == null && _descriptor != null)
                    _descriptor.RemoveValueChanged(Instance, OnValueChanged);
            }
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            var newValue = Value;
            try
            {
                _valueChanged?.Invoke(Instance, _prevValue, newValue);
            }
            finally
            {
                // Runs even if a handler throws, so the next notification still reports the
                // correct old value.
                _prevValue = newValue;
            }
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Instance, Property);
        }
        public override string ToString()
        {
            return "ActiveProperty: "+Instance.ToString()+"."+Property.ToString();
        }
        public override bool Equals(object obj)
        {
            var rp = obj as ActiveProperty<TInstance, TValue>;
            // Compares the same two members the hash uses, so equal wrappers hash alike.
            return rp != null && Instance == rp.Instance && Property == rp.Property;
        }
        public void Dispose()
        {
            if (_valueChanged != null)
            {
                if (_descriptor != null)
                    _descriptor.RemoveValueChanged(Instance, OnValueChanged);
                _valueChanged = null;
            }
        }
        public static implicit operator TValue(ActiveProperty<TInstance, TValue> activeProperty)
        {
            // A null wrapper converts to the default of TValue instead of throwing.
            return activeProperty == null ? default(TValue) : activeProperty.Value;
        }
    }
}
