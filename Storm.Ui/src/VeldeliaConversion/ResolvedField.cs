/*
 * Immutable name-and-type pair describing one table column, compared by value.
 */
using System;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Storm.Ui.VeldeliaConversion
{
    public readonly struct ResolvedField : IEquatable<ResolvedField>
    {
        public ResolvedField(string name, Type fieldType)
        {
            // Both arguments are rejected when null, so only default(ResolvedField) can have a
            // null Name.
            ExceptionHelpers.ThrowIfNull(name, nameof(name));
            ExceptionHelpers.ThrowIfNull(fieldType, nameof(fieldType));

            Name = name;
            FieldType = fieldType;
        }

        public string Name { get; }

        public Type FieldType { get; }

        /// <summary>
        /// True only for the default struct, for example an alias that could not be matched to a
        /// column.
        /// </summary>
        public bool IsDefault => Name == null;

        public override string ToString()
        {
            return $"{Name} ({FieldType})";
        }

        public override int GetHashCode()
        {
            // Tolerates null members so the default instance can still be hashed.
            return HashCodeUtils.Combine(Name?.GetHashCode() ?? 0, FieldType?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            if (obj is ResolvedField asResolvedField)
            {
                return Equals(asResolvedField);
            }

            return false;
        }

        public bool Equals(ResolvedField other)
        {
            // Names are compared ordinally and case-sensitively, and types by reference.
            return string.Equals(Name, other.Name)
                && FieldType == other.FieldType;
        }
    }
}
