using System;

namespace QuadeRex.Functional
{
    /// <summary>
    /// A value, or none (<see cref="Empty"/>, also the default).
    /// </summary>
    public readonly struct Option<T>
    {
        private readonly T _value;

        public static Option<T> Empty => default;

        private Option(T value)
        {
            _value = value;
            HasValue = true;
        }

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new InvalidOperationException("The option has no value.");

        public static implicit operator Option<T>(T value) => new Option<T>(value);
    }
}
