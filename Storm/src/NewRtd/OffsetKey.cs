/*
 * Value key pairing a non-negative offset with an optional reference date. It compares and hashes
 * on both fields, and a missing date prints as "Now". Because the sign is dropped, the key matches
 * on distance only.
 */
using System;
using QuadeRex;

namespace Storm.NewRtd
{
    internal readonly struct OffsetKey : IEquatable<OffsetKey>
    {
        private readonly int _offset;
        private readonly DateTime? _referenceDate;

        public OffsetKey(int offset, DateTime? referenceDate = null)
        {
            // Math.Abs makes offsets -3 and 3 produce equal keys. int.MinValue throws
            // OverflowException here.
            _offset = Math.Abs(offset);
            _referenceDate = referenceDate;
        }

        public int Offset => _offset;

        public DateTime? ReferenceDate => _referenceDate;

        public override string ToString()
        {
            return $"{_referenceDate?.ToString() ?? "Now"} - {_offset}";
        }

        public override int GetHashCode()
        {
            // A null reference date hashes as 0.
            return HashCodeUtils.Combine(Offset, _referenceDate?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            if (obj is OffsetKey other)
            {
                return this.Equals(other);
            }

            return false;
        }

        public bool Equals(OffsetKey other)
        {
            // Nullable.Equals treats two null dates as equal and a null date as unequal to any set
            // date.
            return this._offset == other._offset && Nullable.Equals(this._referenceDate, other._referenceDate);
        }

        public static bool operator ==(OffsetKey a, OffsetKey b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(OffsetKey a, OffsetKey b)
        {
            return !(a == b);
        }
    }
}
