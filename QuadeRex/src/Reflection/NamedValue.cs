/*
 * Pairs a value of type T with a required name plus an optional display name and description, each
 * falling back to the name when absent. Instances are immutable and compare field by field. They
 * convert implicitly to their underlying value.
 */
using System;
using System.Collections.Generic;

namespace QuadeRex.Reflection
{
    /// <summary>
    /// A generic value that has a name.
    /// </summary>

    public readonly partial struct NamedValue<T> : IEquatable<NamedValue<T>>
    {
        readonly string _dispName;
        readonly string _description;

        /// <summary>
        /// Default struct instance whose Name is null. The constructor rejects null names, so
        /// IsEmpty() is true only for default instances like this one.
        /// </summary>
        public static readonly NamedValue<T> Empty;

        public NamedValue(T value, string name, string displayName = null, string description = null, bool isHidden = false)
        {
            Value            = value;
            Name             = name ?? throw new ArgumentNullException(nameof(name));
            IsHidden         = isHidden;
            _dispName        = displayName;
            _description     = description;
        }

        /// <summary>
        /// Uses the value's ToString() as the name. A null value, or a ToString() that returns
        /// null, makes the constructor throw ArgumentNullException.
        /// </summary>
        public static NamedValue<T> FromValue(T value, string displayName = null, string description = null, bool isHidden = false) =>
            new NamedValue<T>(value, value?.ToString(), displayName, description, isHidden);

        public T Value { get; }
        public string Name { get; }
        public bool IsHidden { get; }
        public string DisplayName => _dispName ?? Name;
        /// <summary>
        /// Falls back in order: description, then display name, then name. For example, with only
        /// the name "Red" and the display name "Crimson" set, the result is "Crimson".
        /// </summary>
        public string Description => _description ?? _dispName ?? Name;

        public bool HasDistinctDisplayName => _dispName != null;
        public bool HasDistinctDescription => _description != null;

        internal bool IsEmpty() => Name == null;

        /// <summary>
        /// Name is null only on a default instance, so this falls back to the value's text, or
        /// "&lt;null&gt;".
        /// </summary>
        public override string ToString() => Name ?? Value?.ToString() ?? "<null>";

        public override bool Equals(object obj) => obj is NamedValue<T> value && Equals(value);
        /// <summary>
        /// Hidden flag, display name and description all take part, so two entries with the same
        /// value and name can still differ.
        /// </summary>
        public bool Equals(NamedValue<T> other) =>
            ValueEquals(other.Value)
            && String.Equals(Name, other.Name)
            && IsHidden == other.IsHidden
            && String.Equals(_dispName, other._dispName)
            && String.Equals(_description, other._description);

        public bool ValueEquals(T other) => EqualityComparer<T>.Default.Equals(Value, other);

        /// <summary>
        /// Hashes only Value. This stays consistent with Equals, since equal instances always have
        /// equal values.
        /// </summary>
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        public static implicit operator T(NamedValue<T> value) => value.Value;
        public static bool operator ==(NamedValue<T> left, NamedValue<T> right) => left.Equals(right);
        public static bool operator !=(NamedValue<T> left, NamedValue<T> right) => !left.Equals(right);
    }
}
