using QuadeRex.Diagnostics;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace QuadeRex
{
    /// <summary>
    /// Represents a value which is calculated as either <see cref="Value" /> * <see cref="Multiplier" />,
    /// or --<see cref="Value"/> / (<see cref="SecondaryDenominator"/> * <see cref="PrimaryDenominator"/>).<para />
    ///
    /// This allows more granular representation of fixed price data such as, but not limited to, prices and
    /// price differentials.
    /// </summary>
    public readonly struct FixedPoint
        : IEquatable<FixedPoint>, IComparable, IComparable<FixedPoint>, IFormattable
    {
        private readonly long _value;
        private readonly long _format;

        private const int __secondaryDenominatorOffset = 32;
        private const long __denominatorMask = 0xFFFFFFFFL;
        private static readonly string[] __decimalFormats = { "0", "0.0", "0.00", "0.000", "0.0000", "0.00000", "0.000000", "0.0000000", "0.00000000", "0.000000000", "0.0000000000", "0.00000000000", "0.000000000000" };
        private static readonly string[] __denominatorFormats = { "0", "0", "00", "000", "0000", "00000", "000000", "0000000", "00000000", "000000000", "0000000000", "00000000000", "000000000000" };

        /// <summary>
        /// Initialises a new instance of the <see cref="FixedPoint" /> struct.
        /// </summary>
        private FixedPoint(long value, long format)
        {
            _value = value;
            _format = format;
        }

        /// <summary>
        /// NaN, or not a number.
        /// </summary>
        /// <value>
        /// The NaN format.
        /// </value>
        public static readonly FixedPoint NaN = new(0, 0);

        /// <summary>
        /// Initialises a new instance of the <see cref="FixedPoint" /> struct, using a multiply-based calculation.
        /// </summary>
        /// <param name="value">Value of the fixed point.</param>
        /// <param name="multiplier">The multiplier used when calculating <see cref="Value" />.</param>
        /// <exception cref="ArgumentOutOfRangeException">Multiplier cannot be a negative value.</exception>
        public static FixedPoint Decimal(long value, double multiplier = 1d)
        {
            if (double.IsNaN(multiplier) || double.IsInfinity(multiplier))
            {
                ExceptionHelpers.ThrowArgumentOutOfRange(nameof(multiplier), "Invalid multiplier value.");
            }
            if (multiplier < 0)
            {
                ExceptionHelpers.ThrowArgumentOutOfRange(nameof(multiplier), "Multiplier cannot be a negative value.");
            }
            return new(value, BitConverter.DoubleToInt64Bits(multiplier));
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="FixedPoint" /> struct, using a denominator-based calculation.
        /// </summary>
        /// <param name="value">Value of the fixed point.</param>
        /// <param name="primaryDenominator">The primary denominator used when calculating <see cref="Value" />.</param>
        /// <param name="secondaryDenominator">The secondary denominator used when calculating <see cref="Value" />.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        ///     Primary denominator must be a non-negative value.<para />-or--<para />
        ///     Secondary denominator must be a non-negative value.<para />
        /// </exception>
        public static FixedPoint Fractional(long value, int primaryDenominator, int secondaryDenominator = 1)
        {
            CheckDenominatorRange(primaryDenominator, nameof(primaryDenominator), "Primary denominator");
            CheckDenominatorRange(secondaryDenominator, nameof(secondaryDenominator), "Secondary denominator");

            var denominators = ((long)secondaryDenominator << __secondaryDenominatorOffset) | (uint)primaryDenominator;
            return new(value, ~denominators);
        }

        /// <summary>
        /// Indicates whether the <see cref="FixedPoint"/> was created using a multiplier.
        /// </summary>
        public bool IsDecimal => _format >= 0;
        /// <summary>
        /// Indicates whether the <see cref="FixedPoint"/> was created using denominators.
        /// </summary>
        public bool IsFractional => _format < 0;

        /// <summary>
        /// Gets the <see cref="Value"/> multiplied by the <see cref="Multiplier"/>, if enabled.
        /// </summary>
        private double MultipliedDouble => _value * BitConverter.Int64BitsToDouble(_format);

        /// <summary>
        /// Attempts to retrieve the precision of the <see cref="FixedPoint"/>.
        /// </summary>
        /// <returns>
        /// The precision, or <c>null</c> if it cannot be determined.
        /// </returns>
        public int? GetPrecision()
        {
            if (TryGetDenominators(_format, out var denominators))
            {
                return MathUtilities.GetPrecision(denominators.Primary * denominators.Secondary);
            }
            else
            {
                var multiplier = BitConverter.Int64BitsToDouble(_format);
                if (multiplier >= 1)
                {
                    return 0;
                }

                var denominator = Math.Round(1 / multiplier);
                return MathUtilities.GetPrecision((long)denominator);
            }
        }

        /// <summary>
        /// Attempts to retrieve the multiplier component of the <see cref="FixedPoint"/>.
        /// </summary>
        /// <returns>
        /// <b>True</b> if <see cref="FixedPoint"/> was created using a multiplier, otherwise the operation failed.
        /// </returns>
        [SuppressMessage("Style", "IDE0059:Unnecessary assignment of a value", Justification = "Conditional assignment.")]
        public bool TryGetMultiplier(out double multiplier)
        {
            if (_format >= 0)
            {
                multiplier = BitConverter.Int64BitsToDouble(_format);
                return true;
            }
            multiplier = 0;
            return false;
        }

        /// <summary>
        /// Attempts to retrieve the denominator component of the <see cref="FixedPoint"/>.
        /// </summary>
        /// <returns>
        /// <b>True</b> if <see cref="FixedPoint"/> was created using denominators, otherwise the operation failed.
        /// </returns>
        [SuppressMessage("Style", "IDE0059:Unnecessary assignment of a value", Justification = "Conditional assignment.")]
        public bool TryGetDenominators(out FixedPointDenominators denominators)
        {
            return TryGetDenominators(_format, out denominators);
        }

        /// <summary>
        /// Calculates the approximate double representation of the <see cref="FixedPoint"/>.
        /// </summary>
        /// <returns>The double.</returns>
        public double AsDouble()
        {
            if (TryGetDenominators(_format, out var denominators))
            {
                return GetDenominatedDouble(denominators);
            }
            else
            {
                return MultipliedDouble;
            }
        }

        /// <summary>
        /// Calculates the approximate <see cref="double"/> representation of the
        /// <see cref="FixedPoint"/> based on the provided denominators.
        /// </summary>
        /// <param name="denominators">The denominators.</param>
        /// <returns><see cref="double"/>.</returns>
        private double GetDenominatedDouble(FixedPointDenominators denominators)
        {
            return (double)_value / (denominators.Primary * denominators.Secondary);
        }
        
        /// <summary>Indicates whether this instance and a specified object are equal.</summary>
        /// <param name="obj">Another object to compare to.</param>
        /// <returns>
        /// true if <paramref name="obj" /> and this instance are the same type and represent the same value; otherwise, false.
        /// </returns>
        public override bool Equals(object obj) => (obj is FixedPoint price) && Equals(price);
        /// <summary>Indicates whether the current object is equal to another object of the same type.</summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
        /// </returns>
        [SuppressMessage("Usage", "CA2231:Overload operator equals on overriding valuetype Equals", Justification = "Equals and operators are overriden.")]
        public bool Equals(FixedPoint other)
        {
            // Note: We don't check equality based on Multiplier == other.Multiplier,
            //       as mismatching precisions mean the outcomes are different.
            if (_format == other._format)
            {
                return _value == other._value;
            }
            else
            {
                var double1 = AsDouble();
                var double2 = other.AsDouble();
                return double1.Equals(double2);
            }
        }
        /// <summary>
        /// Indicates whether this instance and a specified object are equal.
        /// Checks value and format are equal.
        /// </summary>
        public bool EqualsStrict(FixedPoint other) => _value == other._value && _format == other._format;

        /// <summary>
        /// Checks if the format is equal (and interchangeable) between this instance and the specified object.
        /// </summary>
        public bool EqualFormat(FixedPoint other) => _format == other._format;

        /// <summary>Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.</summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>A value that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance precedes <paramref name="obj" /> in the sort order. Zero This instance occurs in the same position in the sort order as <paramref name="obj" />. Greater than zero This instance follows <paramref name="obj" /> in the sort order.</returns>
        public int CompareTo(object obj)
        {
            switch (obj)
            {
                case FixedPoint price:
                    return CompareTo(price);
                case null:
                    return 1;
                default:
                    ExceptionHelpers.ThrowArgument("Argument must be FixedPoint");
                    return 0;
            }
        }
        /// <summary>Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.</summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>A value that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance precedes <paramref name="other" /> in the sort order. Zero This instance occurs in the same position in the sort order as <paramref name="other" />. Greater than zero This instance follows <paramref name="other" /> in the sort order.</returns>
        public int CompareTo(FixedPoint other)
        {
            if (_format == other._format)
            {
                return _value.CompareTo(other._value);
            }
            else
            {
                var double1 = AsDouble();
                var double2 = other.AsDouble();
                return double1.CompareTo(double2);
            }
        }

        /// <summary>
        /// Rounds the value to this instance's format.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>FixedPoint.</returns>
        public FixedPoint ApplyFormatRound(double value)
        {
            double a;
            if (_format < 0)
            {
                // Calculate as denominators
                unchecked
                {
                    var f = ~_format;
                    var d2 = (f >> __secondaryDenominatorOffset) & __denominatorMask;
                    f = (f & __denominatorMask) * d2;
                    a = value * f;
                }
            }
            else
            {
                // Calculate as decimal
                double m = BitConverter.Int64BitsToDouble(_format);
                a = value / m;
            }

            return new((long)Math.Round(a), _format);
        }

        /// <summary>
        /// Ceils the value to this instance's format.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>FixedPoint.</returns>
        public FixedPoint ApplyFormatCeil(double value)
        {
            double a;
            if (_format < 0)
            {
                // Calculate as denominators
                unchecked
                {
                    var f = ~_format;
                    var d2 = (f >> __secondaryDenominatorOffset) & __denominatorMask;
                    f = (f & __denominatorMask) * d2;
                    a = value * f;
                }
            }
            else
            {
                // Calculate as decimal
                double m = BitConverter.Int64BitsToDouble(_format);
                a = value / m;
            }

            return new((long)Math.Ceiling(a), _format);
        }

        /// <summary>
        /// Floors the value to this instance's format.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>FixedPoint.</returns>
        public FixedPoint ApplyFormatFloor(double value)
        {
            double a;
            if (_format < 0)
            {
                // Calculate as denominators
                unchecked
                {
                    var f = ~_format;
                    var d2 = (f >> __secondaryDenominatorOffset) & __denominatorMask;
                    f = (f & __denominatorMask) * d2;
                    a = value * f;
                }
            }
            else
            {
                // Calculate as decimal
                double m = BitConverter.Int64BitsToDouble(_format);
                a = value / m;
            }

            return new((long)Math.Floor(a), _format);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see path="cref" /> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>A hash code for the current <see cref="object" />.</returns>
        [SuppressMessage("Style", "IDE0070:Use 'System.HashCode'", Justification = "Does not support net472 or netstandard2.0.")]
        public override int GetHashCode()
        {
            unchecked
            {
                return (AsDouble() + 0d).GetHashCode();
            }
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public override string ToString()
        {
            var result = TryGetDecimalString() ?? TryGetFractionalString();
            if (result == null)
            {
                ExceptionHelpers.Throw("Unknown FixedPoint format.");
            }
            return result;
        }
        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <param name="provider"></param>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public string ToString(IFormatProvider provider)
        {
            var result = TryGetDecimalString(provider) ?? TryGetFractionalString(provider);
            if (result == null)
            {
                ExceptionHelpers.Throw("Unknown FixedPoint format.");
            }
            return result;
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public string ToString(string format) => AsDouble().ToString(format);
        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public string ToString(string format, IFormatProvider provider) => AsDouble().ToString(format, provider);

        /// <summary>
        /// Attempts to convert the format's value to a denominated <see cref="string"/>.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        private string TryGetFractionalString(IFormatProvider provider = null)
        {
            // Format using denominators
            if (TryGetDenominators(_format, out var denominators))
            {
                var v = Math.Abs(_value);
                var sign = _value < 0 ? "-" : "";
                if (denominators.Secondary > 1)
                {
                    // Handle three-part denominators (i.e. 255 3'127'5)
                    var a = v % denominators.Secondary;
                    v /= denominators.Secondary;

                    var b = v % denominators.Primary;
                    v /= denominators.Primary;

                    var separator = (provider as NumberFormatInfo ?? (NumberFormatInfo)provider?.GetFormat(typeof(NumberFormatInfo)))
                        ?.CurrencyDecimalSeparator
                        ?? ".";
                    return $"{sign}{v}'{b}{separator}{a}";
                }

                // Handle two-part denominators (i.e. 255 31'4)
                var x = v % denominators.Primary;
                v /= denominators.Primary;

                return $"{sign}{v}'{x}";
            }
            return null;
        }
        private string TryGetDenominatedFormatString(int denominator)
        {
            if (denominator <= 1)
            {
                // Short circuit formats to retrieve a standard numeral formatting
                return "0";
            }

            if (TryGetPrecisionFormat(denominator, __denominatorFormats, out var formatString) is int precision)
            {
                return formatString ?? new('0', precision);
            }
            return null;
        }

        private string TryGetDecimalString(IFormatProvider provider = null)
        {
            if (_format < 0)
            {
                return null;
            }

            var multiplier = BitConverter.Int64BitsToDouble(_format);
            var value = _value * multiplier;

            if (TryGetDecimalFormatString(multiplier) is string formatString)
            {
                if (provider != null)
                {
                    return value.ToString(formatString, provider);
                }
                return value.ToString(formatString);
            }
            else
            {
                if (provider != null)
                {
                    return value.ToString(provider);
                }
                return value.ToString();
            }
        }
        private string TryGetDecimalFormatString(double multiplier)
        {
            if (multiplier >= 1)
            {
                // Short circuit formats to retrieve a standard numeral formatting
                return "0";
            }

            var denominator = Math.Round(1 / multiplier);
            if (TryGetPrecisionFormat((long)denominator, __decimalFormats, out var formatString) is int precision)
            {
                return formatString ?? ("0." + new string('0', precision));
            }
            return null;
        }
        private static int? TryGetPrecisionFormat(long denominator, string[] formatSource, out string formatString)
        {
            if (MathUtilities.GetPrecision(denominator) is int precision)
            {
                formatString = precision < formatSource.Length
                    ? formatSource[precision]
                    : null;
                return precision;
            }

            formatString = null;
            return null;
        }

        /// <summary>
        /// Determines whether <paramref name="price"/> is NaN, or not a number.
        /// </summary>
        /// <param name="price">The price to test.</param>
        /// <returns><c>true</c> if x is NaN; otherwise, <c>false</c>.</returns>
        public static bool IsNaN(FixedPoint price)
        {
            return price._value == 0 && price._format == 0;
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns><c>true</c> if values are precisely equal; otherwise, <c>false</c>.</returns>
        public static bool operator ==(FixedPoint x, FixedPoint y) => x.Equals(y);
        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns><c>true</c> if values precisely differ; otherwise, <c>false</c>.</returns>
        public static bool operator !=(FixedPoint x, FixedPoint y) => !x.Equals(y);
        /// <summary>
        /// Implements the operator <.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns><c>true</c> if <paramref name="x" /> is less than <paramref name="y" />; otherwise, <c>false</c>.</returns>
        public static bool operator <(FixedPoint x, FixedPoint y) => x.CompareTo(y) < 0;
        /// <summary>
        /// Implements the operator >.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns><c>true</c> if <paramref name="x" /> is greater than <paramref name="y" />; otherwise, <c>false</c>.</returns>
        public static bool operator >(FixedPoint x, FixedPoint y) => x.CompareTo(y) > 0;

        /// <summary>
        /// Implements the operator <=.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns><c>true</c> if <paramref name="x" /> is less than or equal to <paramref name="y" />; otherwise, <c>false</c>.</returns>
        public static bool operator <=(FixedPoint x, FixedPoint y) => x.CompareTo(y) <= 0;
        /// <summary>
        /// Implements the operator >=.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns><c>true</c> if <paramref name="x" /> is greater than or equal to <paramref name="y" />; otherwise, <c>false</c>.</returns>
        public static bool operator >=(FixedPoint x, FixedPoint y) => x.CompareTo(y) >= 0;

        /// <summary>
        /// Defines an implicit conversion from <see cref="FixedPoint"/> to <see cref="double"/>.
        /// </summary>
        public static implicit operator double(FixedPoint price) => price.AsDouble();

        /// <summary>
        /// Checks an unsigned integer denominator to see if it is not within acceptable format range.
        /// </summary>
        private static void CheckDenominatorRange(int value, string name, string description)
        {
            if (value < 1)
            {
                ExceptionHelpers.ThrowArgumentOutOfRange(name, $"{description} must be a non-negative value.");
            }
            if (value > int.MaxValue)
            {
                ExceptionHelpers.ThrowArgumentOutOfRange(name, $"{description} must be less than {int.MaxValue}.");
            }
        }

        private static bool TryGetDenominators(long format, out FixedPointDenominators denominators)
        {
            if (format < 0)
            {
                var f = ~format;
                var d2 = (f >> __secondaryDenominatorOffset) & __denominatorMask;
                denominators = new((int)(f & __denominatorMask), (int)d2);
                return true;
            }
            denominators = default;
            return false;
        }
    }

    /// <summary>
    /// Represents a primary and secondary denominator.<para />
    /// Typically used as part of <see cref="FixedPoint"/> in fractional calculations, such as Treasury futures.
    /// </summary>
    public readonly struct FixedPointDenominators
        : IEquatable<FixedPointDenominators>
    {
        /// <summary>
        /// Denominator used with the primary component in the calculation, i.e. <c>X'Y</c>.
        /// </summary>
        public readonly int Primary;
        /// <summary>
        /// Denominator used with both the <see cref="Primary"/> and primary components in the calculation, i.e. <c>X<see cref="Primary"/> + Y</c>.
        /// </summary>
        public readonly int Secondary;

        /// <summary>
        /// Initialises a new instance of the <see cref="FixedPointDenominators"/> struct.
        /// </summary>
        public FixedPointDenominators(int primary, int secondary) { Primary = primary; Secondary = secondary; }

        /// <summary>Compares two instances to determine whether they are equal.</summary>
        /// <param name="obj">Another <see cref="object" />.</param>
        public override bool Equals(object obj) => (obj is FixedPointDenominators x) && Equals(x);
        /// <summary>Compares two instances to determine whether they are equal.</summary>
        /// <param name="other">The item to compare to.</param>
        public bool Equals(FixedPointDenominators other) => Primary == other.Primary && Secondary == other.Secondary;

        /// <summary>Compares two instances to determine whether they are equal.</summary>
        /// <param name="x">First instance to compare.</param>
        /// <param name="y">Second instance to compare.</param>
        public static bool operator ==(in FixedPointDenominators x, in FixedPointDenominators y) => x.Equals(y);
        /// <summary>Compares two instances to determine whether they are not equal.</summary>
        /// <param name="x">First instance to compare.</param>
        /// <param name="y">Second instance to compare.</param>
        public static bool operator !=(in FixedPointDenominators x, in FixedPointDenominators y) => !x.Equals(y);

        /// <summary>Serves as the default hash function.</summary>
        public override int GetHashCode() => Primary ^ Secondary;
        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString() => $"{Primary}/{Secondary}";
    }
}
