/*
 * Defines the operations of a value-or-nothing wrapper: creation, guarded access, mapping,
 * filtering, equality and conversions. The empty state is the struct's default, so None(), default
 * and EmptyOptional<T>.Instance all compare equal. A wrapped null still counts as a value and
 * stays distinct from empty.
 */
using System;
using System.Collections.Generic;
using Storm.DataSource.Options;

namespace Storm.NewRtd
{
    public static class EmptyOptional<T>
    {
        /// <summary>
        /// Never assigned, so it holds default(Optional&lt;T&gt;), whose HasValue is false.
        /// </summary>
        public static Optional<T> Instance { get; }
    }

    partial struct Optional<T>
    {
        public static Optional<T> Some(T value)
            => new Optional<T>(value);

        /// <summary>
        /// Default leaves HasValue false, which is what marks an optional as empty.
        /// </summary>
        public static Optional<T> None()
            => default;

        public bool HasValue { get; }
        public T Value
        {
            get
            {
                // Reading Value on an empty optional throws InvalidOperationException;
                // GetValueOrDefault avoids this.
                if (!HasValue)
                    ThrowNoValue();

                return _value;
            }
        }

        /// <summary>
        /// Skips the HasValue check: an empty optional stores default(T), so this returns that,
        /// e.g. 0 for int.
        /// </summary>
        public T GetValueOrDefault() => _value;

        public T GetValueOrDefault(in T defaultValue)
        {
            if (!HasValue)
                return defaultValue;
            return _value;
        }

        /// <summary>
        /// The func is only called when a value is present, and whatever it returns, even null,
        /// becomes a value.
        /// </summary>
        public Optional<T1> Select<T1>(Func<T, T1> func)
        {
            if (HasValue)
                return new Optional<T1>(func(_value));
            return EmptyOptional<T1>.Instance;
        }

        /// <summary>
        /// Returns this unchanged only when a value is present and the predicate accepts it; the
        /// predicate is not called when empty.
        /// </summary>
        public Optional<T> If(Func<T, bool> predicate)
        {
            if (HasValue && predicate(_value))
                return this;
            return EmptyOptional<T>.Instance;
        }

        public void Match(Action<T> action)
        {
            if (HasValue)
                action(_value);
        }

        /// <summary>
        /// Two empties are equal, a value never equals an empty, and two values are compared with
        /// the default comparer for T.
        /// </summary>
        public bool Equals(in Optional<T> other)
        {
            if (HasValue)
                return other.HasValue && EqualityComparer<T>.Default.Equals(_value, other._value);
            return !other.HasValue;
        }
        bool IEquatable<Optional<T>>.Equals(Optional<T> other) => Equals(in other);

        public override bool Equals(object obj)
        {
            if (obj is Optional<T> o)
                return Equals(in o);
            // A non-optional obj is compared with the wrapped value, so Some(5).Equals((object)5)
            // is true and a wrapped null equals a null obj.
            if (HasValue)
                return _value?.Equals(obj) ?? (obj is null);
            return false;
        }

        public override int GetHashCode()
        {
            // Empty hashes to -1 and a wrapped null to 0, keeping the two states apart.
            if (!HasValue)
                return -1;
            return _value?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            // An empty optional prints as an empty string, while a wrapped null prints as <null>.
            if (!HasValue)
                return string.Empty;
            return (_value?.ToString()) ?? "<null>";
        }

        private string ToDebugString()
        {
            if (!HasValue)
                return "<empty>";

            return (_value?.ToString()) ?? "<null>";
        }

        public static bool operator ==(Optional<T> x, Optional<T> y)
            => x.Equals(in y);

        public static bool operator !=(Optional<T> x, Optional<T> y)
            => !x.Equals(in y);

        public static implicit operator Optional<T>(T value)
            => new Optional<T>(value);

        /// <summary>
        /// Converts by reading Value, so it throws on an empty optional.
        /// </summary>
        public static implicit operator T(in Optional<T> optional)
            => optional.Value;

        /// <summary>
        /// Re-wraps the value as Optional&lt;object&gt;, boxing value types, and keeps an empty
        /// optional empty.
        /// </summary>
        public static implicit operator Optional<object>(in Optional<T> optional)
        {
            if (!optional.HasValue)
                return EmptyOptional<object>.Instance;
            return new Optional<object>(optional.Value);
        }

        public static implicit operator Optional<T>(in FieldValue<T>? fieldValue)
        {
            // A missing FieldValue, or one whose IsNull is true, becomes empty; otherwise its
            // inner Value is wrapped.
            if (fieldValue is null || fieldValue.Value.IsNull)
                return EmptyOptional<T>.Instance;
            return new Optional<T>(fieldValue.Value.Value);
        }

        private static void ThrowNoValue()
            => throw new InvalidOperationException("Optional has no value.");
    }
}
