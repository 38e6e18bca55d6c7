/*
 * Builds immutable value ranges from a pair of bounds that are fixed-point, double, short, int,
 * uint or long, with the From overloads picking the concrete range class. All four integer types
 * share one generic range class, which is handed a stateless conversion helper. The helper widens
 * bounds to long and double and turns double bounds back into the element type by floor or
 * ceiling. Discrete ranges compare and test overlap on their long bounds when the other range is
 * discrete too, and otherwise hand the work to the ValueRange base. Each class's MakeNew rebuilds
 * a range of its own kind from double bounds.
 */
namespace QuadeRex
{
    using System;
    using QuadeRex.Diagnostics;

    public static class ValueRanges
    {
        /// <summary>
        /// One helper per supported integer type, so the generic range can convert its bounds
        /// without knowing T.
        /// </summary>
        private static class ConversionHelpers
        {
            private class ShortHelper : ConversionHelper<short>
            {
                /// <summary>
                /// A C# cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2;
                /// FloorAndConvert and CeilAndConvert instead round in a fixed direction before
                /// casting.
                /// </summary>
                public short FromDouble(double val)
                {
                    return (short)val;
                }

                public double ToDouble(short val)
                {
                    return val;
                }

                /// <summary>
                /// Rounds toward negative infinity before the cast: -2.5 gives -3 where a plain
                /// cast would give -2.
                /// </summary>
                public short FloorAndConvert(double val)
                {
                    return (short)Math.Floor(val);
                }

                /// <summary>
                /// Rounds toward positive infinity before the cast: 2.1 gives 3 and -2.5 gives -2.
                /// </summary>
                public short CeilAndConvert(double val)
                {
                    return (short)Math.Ceiling(val);
                }

                /// <summary>
                /// Widening to long is exact for short, int and uint, so the discrete comparisons
                /// below lose nothing for any supported type.
                /// </summary>
                public long ToLong(short val)
                {
                    return val;
                }
            }

            private class IntHelper : ConversionHelper<int>
            {
                public int FromDouble(double val)
                {
                    return (int)val;
                }

                public double ToDouble(int val)
                {
                    return val;
                }

                public int FloorAndConvert(double val)
                {
                    return (int)Math.Floor(val);
                }

                public int CeilAndConvert(double val)
                {
                    return (int)Math.Ceiling(val);
                }

                public long ToLong(int val)
                {
                    return val;
                }
            }

            private class UIntHelper : ConversionHelper<uint>
            {
                public uint FromDouble(double val)
                {
                    return (uint)val;
                }

                public double ToDouble(uint val)
                {
                    return val;
                }

                public uint FloorAndConvert(double val)
                {
                    // Math.Floor keeps a negative input negative, so the uint cast here takes a
                    // value below zero.
                    return (uint)Math.Floor(val);
                }

                public uint CeilAndConvert(double val)
                {
                    return (uint)Math.Ceiling(val);
                }

                public long ToLong(uint val)
                {
                    return val;
                }
            }

            private class LongHelper : ConversionHelper<long>
            {
                public long FromDouble(double val)
                {
                    return (long)val;
                }

                public double ToDouble(long val)
                {
                    return val;
                }

                public long FloorAndConvert(double val)
                {
                    return (long)Math.Floor(val);
                }

                public long CeilAndConvert(double val)
                {
                    return (long)Math.Ceiling(val);
                }

                public long ToLong(long val)
                {
                    return val;
                }
            }

            /// <summary>
            /// Stateless singletons shared by every range of the matching type; MakeNew passes the
            /// same instance on to each range it builds.
            /// </summary>
            public static ConversionHelper<short> Short { get; } = new ShortHelper();
            public static ConversionHelper<int> Int { get; } = new IntHelper();
            public static ConversionHelper<uint> UInt { get; } = new UIntHelper();
            public static ConversionHelper<long> Long { get; } = new LongHelper();
        }

        /// <summary>
        /// Overload resolution on the argument types picks the range class, so From(1, 5) builds an
        /// int range and From(1L, 5L) a long range.
        /// </summary>
        public static ValueRange From(FixedPoint from, FixedPoint to)
        {
            return new FixedPointRange(from, to);
        }

        public static ValueRange From(double from, double to)
        {
            return new DoubleRange(from, to);
        }

        public static ValueRange From(long from, long to)
        {
            return new TypedDiscreteValueRange<long>(from, to, ConversionHelpers.Long);
        }

        public static ValueRange From(uint from, uint to)
        {
            return new TypedDiscreteValueRange<uint>(from, to, ConversionHelpers.UInt);
        }

        public static ValueRange From(int from, int to)
        {
            return new TypedDiscreteValueRange<int>(from, to, ConversionHelpers.Int);
        }

        public static ValueRange From(short from, short to)
        {
            return new TypedDiscreteValueRange<short>(from, to, ConversionHelpers.Short);
        }

        /// <summary>
        /// Keeps the bounds in their own type T and caches them as long and double, so mixed-type
        /// comparisons need no conversion at call time.
        /// </summary>
        private sealed class TypedDiscreteValueRange<T> : DiscreteValueRange, IEquatable<TypedDiscreteValueRange<T>>
            where T : struct, IEquatable<T>, IComparable<T>
        {
            private readonly ConversionHelper<T> _converter;

            public TypedDiscreteValueRange(T from, T to, ConversionHelper<T> converter)
            {
                // Equal bounds are allowed, giving a one-value range; only a reversed pair throws,
                // and the exception names the To property.
                if (from.CompareTo(to) > 0)
                {
                    ExceptionHelpers.ThrowArgumentOutOfRange(nameof(To), "From must be less than To.");
                }

                this._converter = converter;

                this.From = from;
                this.To = to;

                // Both cached forms are filled from the helper here because the overridden
                // properties below are get-only and cannot be set later.
                this.FromAsLong = this._converter.ToLong(from);
                this.ToAsLong = this._converter.ToLong(to);

                this.FromAsDouble = this._converter.ToDouble(from);
                this.ToAsDouble = this._converter.ToDouble(to);
            }

            /// <summary>
            /// Tries cheaper and stricter checks first: same instance, then same T by typed bounds,
            /// then any discrete range by long bounds, so an int range [1,5] equals a long range
            /// [1,5]. Any other range kind is compared on its double bounds, and a null other gives
            /// false.
            /// </summary>
            public override bool Equals(ValueRange other)
            {
                if (ReferenceEquals(this, other)) return true;
                if (other is TypedDiscreteValueRange<T> otherTyped) return this.Equals(otherTyped);
                if (other is DiscreteValueRange otherDiscrete)
                {
                    return this.FromAsLong == otherDiscrete.FromAsLong
                        && this.ToAsLong == otherDiscrete.ToAsLong;
                }

                return other != null
                    && this.FromAsDouble == other.FromAsDouble
                    && this.ToAsDouble == other.ToAsDouble;
            }

            /// <summary>
            /// Treats both ranges as closed intervals on long bounds: [1,5] and [5,9] intersect
            /// because 5 &gt;= 5 and 9 &gt;= 1, while [1,4] and [5,9] do not because 4 &lt; 5.
            /// </summary>
            public override bool Intersects(ValueRange other)
            {
                if (other is DiscreteValueRange otherDiscrete)
                {
                    return this.ToAsLong >= otherDiscrete.FromAsLong
                        && otherDiscrete.ToAsLong >= this.FromAsLong;
                }
                else
                {
                    return base.Intersects(other);
                }
            }

            /// <summary>
            /// Hashes the typed bounds, which matches the typed Equals overload below.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(this.From.GetHashCode(), this.To.GetHashCode());
            }

            public T From { get; }

            public T To { get; }

            public override double FromAsDouble { get; }

            public override double ToAsDouble { get; }

            public override long FromAsLong { get; }

            public override long ToAsLong { get; }

            /// <summary>
            /// Value equality on the typed bounds; this is the path the ValueRange overload takes
            /// when both ranges share T.
            /// </summary>
            public bool Equals(TypedDiscreteValueRange<T> other)
            {
                return other != null
                    && this.From.Equals(other.From)
                    && this.To.Equals(other.To);
            }

            /// <summary>
            /// Rounds outward so the new integer range covers the whole double interval: (1.2, 3.7)
            /// becomes [1, 4]. The same converter is passed on, so the result keeps element type T.
            /// </summary>
            protected sealed override ValueRange MakeNew(double from, double to)
            {
                return new TypedDiscreteValueRange<T>(this.ConvertLowerBound(@from), this.ConvertUpperBound(to), this._converter);
            }

            private T ConvertLowerBound(double val)
            {
                return this._converter.FloorAndConvert(val);
            }

            private T ConvertUpperBound(double val)
            {
                return this._converter.CeilAndConvert(val);
            }

            /// <summary>
            /// Dispatches on the other range's element type, then each helper below dispatches on
            /// this range's own type, covering all sixteen pairs of the four integer types. Any
            /// other range kind goes to the base implementation.
            /// </summary>
            protected override ValueRange GetEncompassingRange(ValueRange range)
            {
                switch (range)
                {
                    case TypedDiscreteValueRange<short> shortRange: return this.EncompassThisAndShortRange(shortRange);
                    case TypedDiscreteValueRange<int> intRange: return this.EncompassThisAndIntRange(intRange);
                    case TypedDiscreteValueRange<uint> uintRange: return this.EncompassThisAndUIntRange(uintRange);
                    case TypedDiscreteValueRange<long> longRange: return this.EncompassThisAndLongRange(longRange);
                    default: return base.GetEncompassingRange(range);
                }
            }

            /// <summary>
            /// Each arm widens both bounds to a type that holds them and calls the matching From
            /// overload: short with int gives an int range, and short with uint or long gives a
            /// long range. Example: this as uint [0,10] with short [-5,3] gives long [-5,10].
            /// </summary>
            private ValueRange EncompassThisAndShortRange(TypedDiscreteValueRange<short> shortRange)
            {
                switch (this)
                {
                    case TypedDiscreteValueRange<short> shortRange2:
                        return From(Math.Min(shortRange2.From, shortRange.From), Math.Max(shortRange2.To, shortRange.To));
                    case TypedDiscreteValueRange<int> intRange:
                        return From(Math.Min(intRange.From, (int)shortRange.From), Math.Max(intRange.To, (int)shortRange.To));
                    case TypedDiscreteValueRange<uint> uintRange:
                        return From(Math.Min((long)uintRange.From, (long)shortRange.From), Math.Max((long)uintRange.To, (long)shortRange.To));
                    case TypedDiscreteValueRange<long> longRange:
                        return From(Math.Min(longRange.From, (long)shortRange.From), Math.Max(longRange.To, (long)shortRange.To));
                    // Reached only when T is none of the four integer types.
                    default: return base.GetEncompassingRange(shortRange);
                }
            }

            /// <summary>
            /// int with short stays int, uint widens to long, and long stays long; for instance int
            /// [-3,4] with short [2,9] gives int [-3,9].
            /// </summary>
            private ValueRange EncompassThisAndIntRange(TypedDiscreteValueRange<int> intRange)
            {
                switch (this)
                {
                    case TypedDiscreteValueRange<short> shortRange:
                        return From(Math.Min(shortRange.From, intRange.From), Math.Max(shortRange.To, intRange.To));
                    case TypedDiscreteValueRange<int> intRange2:
                        return From(Math.Min(intRange2.From, intRange.From), Math.Max(intRange2.To, intRange.To));
                    case TypedDiscreteValueRange<uint> uintRange:
                        return From(Math.Min((long)uintRange.From, (long)intRange.From), Math.Max((long)uintRange.To, (long)intRange.To));
                    case TypedDiscreteValueRange<long> longRange:
                        return From(Math.Min(longRange.From, (long)intRange.From), Math.Max(longRange.To, (long)intRange.To));
                    default: return base.GetEncompassingRange(intRange);
                }
            }

            /// <summary>
            /// Only uint with uint keeps a uint range; pairing uint with any signed type yields a
            /// long range, since long covers both uint's upper values and negatives.
            /// </summary>
            private ValueRange EncompassThisAndUIntRange(TypedDiscreteValueRange<uint> uintRange)
            {
                switch (this)
                {
                    case TypedDiscreteValueRange<short> shortRange:
                        return From(Math.Min((long)shortRange.From, (long)uintRange.From), Math.Max((long)shortRange.To, (long)uintRange.To));
                    case TypedDiscreteValueRange<int> intRange:
                        return From(Math.Min((long)intRange.From, (long)uintRange.From), Math.Max((long)intRange.To, (long)uintRange.To));
                    case TypedDiscreteValueRange<uint> uintRange2:
                        return From(Math.Min(uintRange2.From, uintRange.From), Math.Max(uintRange2.To, uintRange.To));
                    case TypedDiscreteValueRange<long> longRange:
                        return From(Math.Min(longRange.From, (long)uintRange.From), Math.Max(longRange.To, (long)uintRange.To));
                    default: return base.GetEncompassingRange(uintRange);
                }
            }
            /// <summary>
            /// The uint and int bounds in these arms convert implicitly to long, so every arm ends
            /// in the long overload: uint [0,7] with long [-1,3] gives long [-1,7].
            /// </summary>
            private ValueRange EncompassThisAndLongRange(TypedDiscreteValueRange<long> longRange)
            {
                switch (this)
                {
                    case TypedDiscreteValueRange<short> shortRange:
                        return From(Math.Min(shortRange.From, longRange.From), Math.Max(shortRange.To, longRange.To));
                    case TypedDiscreteValueRange<int> intRange:
                        return From(Math.Min(intRange.From, longRange.From), Math.Max(intRange.To, longRange.To));
                    case TypedDiscreteValueRange<uint> uintRange:
                        return From(Math.Min(uintRange.From, longRange.From), Math.Max(uintRange.To, longRange.To));
                    case TypedDiscreteValueRange<long> longRange2:
                        return From(Math.Min(longRange2.From, longRange.From), Math.Max(longRange2.To, longRange.To));
                    default: return base.GetEncompassingRange(longRange);
                }
            }

            public delegate T Converter(double val);
        }

        /// <summary>
        /// Holds its FixedPoint bounds as given; unlike the integer range, the constructor does not
        /// check their order.
        /// </summary>
        private sealed class FixedPointRange : ValueRange, IEquatable<FixedPointRange>
        {
            public FixedPointRange(in FixedPoint from, in FixedPoint to)
            {
                this.From = from;
                this.To = to;
            }

            public FixedPoint From { get; }

            public FixedPoint To { get; }

            /// <summary>
            /// Converted on each read through FixedPoint's explicit conversion to double, not
            /// cached.
            /// </summary>
            public override double FromAsDouble => (double)this.From;

            public override double ToAsDouble => (double)this.To;

            public bool Equals(FixedPointRange other)
            {
                return other != null
                    && this.From == other.From
                    && this.To == other.To;
            }

            /// <summary>
            /// Only another FixedPointRange is compared by its FixedPoint bounds; any other kind is
            /// compared by the base implementation.
            /// </summary>
            public override bool Equals(ValueRange other)
            {
                return other is FixedPointRange otherTyped
                    ? this.Equals(otherTyped)
                    : base.Equals(other);
            }

            /// <summary>
            /// Because the constructor accepts reversed bounds, each range is first put in
            /// low-to-high order and then tested as closed intervals. Example: this From 5 To 2
            /// becomes [2,5], which intersects [4,8] because 5 &gt;= 4 and 8 &gt;= 2.
            /// </summary>
            public override bool Intersects(ValueRange other)
            {
                if (other is FixedPointRange otherFp)
                {
                    FixedPoint thisFrom = this.To > this.From ? this.From : this.To;
                    FixedPoint thisTo = this.To > this.From ? this.To : this.From;
                    FixedPoint otherFrom = otherFp.To > otherFp.From ? otherFp.From : otherFp.To;
                    FixedPoint otherTo = otherFp.To > otherFp.From ? otherFp.To : otherFp.From;

                    return thisTo >= otherFrom && otherTo >= thisFrom;
                }
                else
                {
                    return base.Intersects(other);
                }
            }

            /// <summary>
            /// The new bounds come from ApplyFormatFloor and ApplyFormatCeil called on the current
            /// From and To, and the values those calls return become the new range's bounds.
            /// </summary>
            protected sealed override ValueRange MakeNew(double newFrom, double newTo)
            {
                var from = this.From;
                from = from.ApplyFormatFloor(newFrom);
                var to = this.To;
                to = to.ApplyFormatCeil(newTo);
                return new FixedPointRange(from, to);
            }
        }

        /// <summary>
        /// Stores the double bounds directly as the cached properties, with no order check in the
        /// constructor.
        /// </summary>
        private sealed class DoubleRange : ValueRange, IEquatable<DoubleRange>
        {
            public DoubleRange(double from, double to)
            {
                this.FromAsDouble = from;
                this.ToAsDouble = to;
            }

            public override double FromAsDouble { get; }

            public override double ToAsDouble { get; }

            /// <summary>
            /// Uses double ==, so a range with a NaN bound is never equal to any range, itself
            /// included.
            /// </summary>
            public bool Equals(DoubleRange other)
            {
                return other != null
                    && this.FromAsDouble == other.FromAsDouble
                    && this.ToAsDouble == other.ToAsDouble;
            }

            /// <summary>
            /// No rounding is needed because the new bounds are already doubles.
            /// </summary>
            protected sealed override ValueRange MakeNew(double from, double to)
            {
                return new DoubleRange(from, to);
            }
        }

        private interface ConversionHelper<T>
        {
            T FromDouble(double val);
            T FloorAndConvert(double @var);
            T CeilAndConvert(double val);
            double ToDouble(T val);
            long ToLong(T val);
        }
    }
}
