/*
 * Holds two helpers: a date value that can also stand for the present, and range lookups over
 * sorted subscriber collections. RefDateTime maps a null DateTime? to its Now value and back, and
 * orders Now after every concrete date.
 */
using System;

namespace Storm.NewRtd
{
    internal readonly struct RefDateTime :
        IEquatable<RefDateTime>,
        IComparable<RefDateTime>
    {
        /// <summary>
        /// Now keeps DateTime.MinValue in Value, but IsNow keeps it distinct from a RefDateTime
        /// built from DateTime.MinValue.
        /// </summary>
        public static readonly RefDateTime Now = new RefDateTime(DateTime.MinValue, isNow: true);

        public readonly DateTime Value;

        public readonly bool IsNow;

        RefDateTime(DateTime value, bool isNow)
        {
            Value = value;
            IsNow = isNow;
        }

        public int CompareTo(RefDateTime other)
        {
            if (IsNow)
            {
                return other.IsNow ? 0 : 1;
            }
            // Now compares greater than any concrete date and equal only to another Now.
            return other.IsNow ? -1 : Value.CompareTo(other.Value);
        }

        public bool Equals(RefDateTime other) => Equals(in other);
        public override bool Equals(object obj) => (obj is RefDateTime p) && Equals(p);
        /// <summary>
        /// Every Now value hashes to 0, which matches Equals treating all Now values as equal.
        /// </summary>
        public override int GetHashCode() => IsNow ? 0 : Value.GetHashCode();
        public bool Equals(in RefDateTime other)
        {
            return
                IsNow == other.IsNow &&
                Value == other.Value;
        }


        public static implicit operator RefDateTime(DateTime? val) => From(val);

        public static implicit operator DateTime?(RefDateTime refDate)
        {
            return (!refDate.IsNow) ? refDate.Value : (DateTime?)null;
        }

        public static RefDateTime From(DateTime? refDate)
        {
            return refDate.HasValue ? new RefDateTime(refDate.Value, isNow: false) : Now;
        }
    }

    internal static class SortedSubscribersExtensions
    {
        /// <summary>
        /// The lower bound pairs from with int.MinValue and the upper bound pairs to with
        /// int.MaxValue. When that other argument takes part in the ordering, the range then covers
        /// every subscriber at from and at to.
        /// </summary>
        public static SortedSubscribers<OffsetSubscriber>.Enumerator GetEnumeratorBetween(this SortedSubscribers<OffsetSubscriber> subs, int from, int to)
        {
            var scanFrom = new OffsetSubscriber(int.MinValue, from);
            var scanTo = new OffsetSubscriber(int.MaxValue, to);

            return subs.GetSubscribersBetween(in scanFrom, in scanTo);
        }

        /// <summary>
        /// Same bracketing as above, with the extreme ints on the second argument around the from
        /// and to times.
        /// </summary>
        public static SortedSubscribers<IntradaySubscriber>.Enumerator GetEnumeratorBetween(this SortedSubscribers<IntradaySubscriber> subs, DateTime from, DateTime to)
        {
            var scanFrom = new IntradaySubscriber(from, int.MinValue);
            var scanTo = new IntradaySubscriber(to, int.MaxValue);

            return subs.GetSubscribersBetween(in scanFrom, in scanTo);
        }
    }
}
