/*
 * Holds an immutable pair of From and To instants with value equality, so a range can be compared,
 * hashed as a key or deconstructed into (from, to); nothing enforces From not after To.
 */
using QuadeRex;
using System;

namespace Storm.NewRtd
{
    internal readonly struct DateTimeRange : IEquatable<DateTimeRange>
    {
        public DateTimeRange(DateTime from, DateTime to)
        {
            From = from;
            To = to;
        }
        public DateTime From { get; }

        public DateTime To { get; }

        public void Deconstruct(out DateTime from, out DateTime to)
        {
            from = From;
            to = To;
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(From.GetHashCode(), To.GetHashCode());
        }

        public override bool Equals(object? obj)
        {
            return obj is DateTimeRange range && Equals(in range);
        }

        /// <inheritdoc/>
        public bool Equals(DateTimeRange other)
        {
            return Equals(in other);
        }
        /// <inheritdoc/>
        public bool Equals(in DateTimeRange other)
        {
            // DateTime.Equals compares ticks only, so ranges whose endpoints differ only in
            // DateTimeKind are equal.
            return From.Equals(other.From)
                && To.Equals(other.To);
        }
    }
}
