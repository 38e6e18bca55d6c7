/*
 * Named column group with an optional ordinal. Names compare ignoring case and ordinals compare
 * exactly, with a null ordinal distinct from every number.
 */
using System;

namespace Ellevo.Data
{
    public readonly struct ColumnGroup : IEquatable<ColumnGroup>
    {
        public string Name { get; }

        public int? Ordinal { get; }

        public ColumnGroup(string name, int? ordinal = null)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Ordinal = ordinal;
        }

        public override bool Equals(object? obj)
        {
            return obj is ColumnGroup other && Equals(in other);
        }

        bool IEquatable<ColumnGroup>.Equals(ColumnGroup other) => Equals(in other);

        public bool Equals(in ColumnGroup other)
        {
            return Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase)
                && Ordinal == other.Ordinal;
        }

        public override int GetHashCode()
        {
            int code = StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
            // The ordinal is mixed in only when present. Ordinal 0 and no ordinal hash alike,
            // while Equals still tells them apart.
            if (Ordinal != null)
                code ^= Ordinal.GetValueOrDefault();
            return code;
        }

        public override string ToString()
        {
            // Example: "Prices" with ordinal 2 prints "Prices:2"; without an ordinal it prints
            // just "Prices".
            return Ordinal == null ? Name : $"{Name}:{Ordinal.GetValueOrDefault()}";
        }
    }
}
