/*
 * Models a numeric interval through abstract double bounds and derives its middle and distance
 * from them. Multiply, Slide, Expand and GetRangeAroundMiddle build their results through MakeNew,
 * while the | operator goes through GetEncompassingRange instead. Equality compares both bounds
 * exactly; the discrete subclass adds a comparison on long bounds.
 */
using QuadeRex.Diagnostics;
using System;

namespace QuadeRex
{    
    public abstract class ValueRange : IEquatable<ValueRange>
    {
        public abstract double FromAsDouble { get; }
        public abstract double ToAsDouble { get; }

        /// <summary>
        /// Gets the range that encompasses both ranges by returning the range between the minimum of from and the maximum of to.
        /// </summary>
        protected virtual ValueRange GetEncompassingRange(ValueRange range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));
            // Calls ValueRanges.From directly rather than MakeNew, so overriding MakeNew alone
            // does not change this result. Any gap is covered: [1,2] and [4,5] give [1,5].
            return ValueRanges.From(Math.Min(FromAsDouble, range.FromAsDouble), Math.Max(ToAsDouble, range.ToAsDouble));
        }
               
        /// <summary>
        /// Overriding this changes the type of range that Multiply, Slide, Expand and
        /// GetRangeAroundMiddle return.
        /// </summary>
        protected virtual ValueRange MakeNew(double from, double to)
        {
            return ValueRanges.From(from, to);
        }

        public virtual bool Equals(ValueRange other)
        {
            return other != null && FromAsDouble == other.FromAsDouble && ToAsDouble == other.ToAsDouble;
        }

        public virtual bool Intersects(ValueRange range)
        {
            // Each range is normalized so that reversed bounds, with To below From, still compare
            // as ordinary intervals. Touching endpoints count as intersecting: [0,2] and [2,4]
            // intersect.
            var from = ToAsDouble >= FromAsDouble ? FromAsDouble : ToAsDouble;
            var to = ToAsDouble >= FromAsDouble ? ToAsDouble : FromAsDouble;

            var from2 = range.ToAsDouble >= range.FromAsDouble ? range.FromAsDouble : range.ToAsDouble;
            var to2 = range.ToAsDouble >= range.FromAsDouble ? range.ToAsDouble : range.FromAsDouble;

            return to >= from2 && to2 >= from;
        }

        public ValueRange Multiply(double factor)
        {
            // Scales the range around its middle. For [2,6] with factor 0.5, the middle is 4 and
            // the half-distance is 1, giving [3,5]. A negative factor reverses the bounds.
            var middle = Middle;
            var distanceHalf = Distance * factor / 2.0;
            return MakeNew(middle - distanceHalf, middle + distanceHalf);
        }

        public ValueRange Slide(double offset)
        {
            return MakeNew(FromAsDouble + offset, ToAsDouble + offset);
        }

        public ValueRange GetRangeAroundMiddle(double centerToBoundDistance)
        {
            // A negative distance would produce reversed bounds, so it is rejected.
            if (centerToBoundDistance < 0)
            {
                ExceptionHelpers.ThrowArgumentOutOfRange(nameof(centerToBoundDistance), "Non negative number expected.");
            }
            var middle = Middle;
            return MakeNew(middle - centerToBoundDistance, middle + centerToBoundDistance);
        }

        public override int GetHashCode()
        {
            // Hashes both bounds, which matches the exact bound comparison in Equals.
            return HashCodeUtils.Combine(FromAsDouble.GetHashCode(), ToAsDouble.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            return obj is ValueRange range &&
                   FromAsDouble == range.FromAsDouble &&
                   ToAsDouble == range.ToAsDouble;
        }

        public ValueRange Expand(double offset)
        {
            // A negative offset shrinks the range and can reverse it: expanding [1,5] by -3 gives
            // [4,2].
            return MakeNew(FromAsDouble - offset, ToAsDouble + offset);
        }

        public double Middle => (FromAsDouble + ToAsDouble) / 2.0;
        /// <summary>
        /// Distance is negative for reversed ranges.
        /// </summary>
        public double Distance => ToAsDouble - FromAsDouble;

        public static bool operator ==(ValueRange a, ValueRange b)
        {
            // Two null references count as equal.
            return a is null ? b is null : a.Equals(b);
        }

        public static bool operator !=(ValueRange a, ValueRange b)
        {
            return a is null ? !(b is null) : !a.Equals(b);
        }

        public static ValueRange operator *(ValueRange a, double factor)
        {
            return a.Multiply(factor);
        }

        /// <summary>
        /// First range is gotten encompassed by second range.
        /// </summary>
        public static ValueRange operator |(ValueRange first, ValueRange second)
        {
            ExceptionHelpers.ThrowIfNull(first, nameof(first));
            ExceptionHelpers.ThrowIfNull(second, nameof(second));
            // The first operand's override decides the result. The base implementation gives the
            // same bounds in either order.
            return first.GetEncompassingRange(second);
        }    
    }

    public abstract class DiscreteValueRange : ValueRange, IEquatable<DiscreteValueRange>
    {
        public abstract long FromAsLong { get; }
        public abstract long ToAsLong { get; }

        public bool Equals(DiscreteValueRange other)
        {
            // Compares the long bounds, while the inherited Equals compares the double ones. The
            // null check uses the base != operator.
            return other != null && FromAsLong == other.FromAsLong && ToAsLong == other.ToAsLong;
        }
    }

}
