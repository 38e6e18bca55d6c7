/*
 * Immutable pairing of an optional date with a DateInputOption that compares by value. Two inputs
 * are equal only when both the nullable dates and the options match, and ToString prints "<empty>"
 * when no date is set.
 */
using System;
using QuadeRex;

namespace Storm
{
    public readonly struct DateInput : IEquatable<DateInput>
    {
        private readonly DateTime? _date;
        private readonly DateInputOption _option;

        public DateInput(DateTime? date, DateInputOption option)
        {
            _date = date;
            _option = option;
        }

        public DateTime? Date => _date;
        public DateInputOption Option => _option;

        public override bool Equals(object obj)
        {
            if (obj is DateInput input)
                return Equals(in input);
            return false;
        }
        bool IEquatable<DateInput>.Equals(DateInput other)
        {
            return Equals(in other);
        }
        public bool Equals(in DateInput obj)
        {
            return _date == obj._date && _option == obj._option;
        }

        public override int GetHashCode()
        {
            // A missing date contributes 0 to the hash, so all dateless inputs with the same
            // option hash alike, which matches Equals treating two null dates as equal.
            return HashCodeUtils.Combine(_date?.GetHashCode() ?? 0, _option.GetHashCode());
        }

        public override string ToString()
        {
            return $"Option: {_option} Date: {(_date.HasValue ? _date.Value.ToString("G") : "<empty>")}";
        }
    }
}
