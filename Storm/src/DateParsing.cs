/*
 * Packs an optional date, its input option and an optional index into one immutable value with
 * value equality, and defines the exception raised when a date input cannot be parsed. The date is
 * kept as raw ticks and the index as a plain int, and a flags byte records which of the two were
 * present. Reading either one back rebuilds a nullable from its flag, so an absent field reads as
 * null rather than as a default number.
 */
using System;

namespace Storm
{
    class DateAndIndex
    {
        /// <summary>
        /// Ticks of the date, meaningful only while the Date flag is set.
        /// </summary>
        readonly long _date;
        readonly int _index;
        readonly DateInputOption _dateOption;
        /// <summary>
        /// One bit per optional field; a clear bit means that field was null and its stored value
        /// must be ignored.
        /// </summary>
        readonly NullableFlags _flags;

        [Flags]
        private enum NullableFlags : byte
        {
            Date = 0x1,
            Index = 0x2
        }

        public DateAndIndex(DateInput dt, int? index)
        {
            _dateOption = dt.Option;
            _flags = 0;
            if (dt.Date != null)
            {
                _date = dt.Date.Value.Ticks;
                _flags |= NullableFlags.Date;
            }
            else
            {
                _flags &= ~NullableFlags.Date;
            }

            if (index != null)
            {
                _index = index.Value;
                _flags |= NullableFlags.Index;
            }
            else
            {
                _flags &= ~NullableFlags.Index;
            }
        }

        public DateInput DateInput
        {
            get
            {
                long? ticks = Get(_date, NullableFlags.Date);
                return new DateInput(ticks.HasValue ? new DateTime(ticks.Value) : (DateTime?)null, _dateOption);
            }
        }

        public int? Index => Get(_index, NullableFlags.Index);

        /// <summary>
        /// Returns t when the given flag is set in _flags, otherwise null.
        /// </summary>
        private T? Get<T>(T t, NullableFlags flag) where T : struct
        {
            if ((this._flags & flag) == 0)
            {
                return null;
            }

            return t;
        }

        public override bool Equals(object obj)
        {
            if (obj is DateAndIndex)
            {
                return (this.Equals((DateAndIndex)obj));
            }
            return base.Equals(obj);
        }

        public bool Equals(DateAndIndex other)
        {
            var to = this.DateInput;
            var oo = other.DateInput;
            // Comparison goes through the rebuilt DateInput and nullable Index, so presence
            // matters: a null index is not equal to an index of 0.
            bool retVal = to.Equals(oo) && this.Index == other.Index;
            return (retVal);
        }

        public override int GetHashCode()
        {
            // The index hash is shifted left 16 bits before the XOR. For example, index 3 adds 3
            // << 16 = 196608, and a null index adds 0.
            return (this.DateInput.GetHashCode() ^ (this.Index.GetHashCode() << 16));
        }
    }

    /// <summary>
    /// Exception thrown when we cannot parse a date from a date input.
    /// </summary>
    [Serializable]
    public sealed class DateFormatException : Exception
    {
        /// <summary>
        /// Creates a new date format exception with an input message.
        /// </summary>
        /// <param name="s">The message.</param>
        public DateFormatException(string s)
            : base(s)
        {
        }
    }
}
