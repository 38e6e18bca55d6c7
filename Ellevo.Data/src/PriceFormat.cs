using System;
using QuadeRex;

namespace Ellevo.Data
{
    public interface PriceFormat : IPriceFormattable, IEquatable<PriceFormat>
    {

        /// <summary>
        ///     Is the price displayed as simple decimal value ?
        /// </summary>
        bool IsDecimal { get; }

        /// <summary>
        /// Assuming IsDecimal is false, represents the combination of format
        /// array and base format array that is used to multiple a t-th denominated
        /// price into its decimal representation.
        /// </summary>
        long ToLongMultiplier { get; }

        /// <summary>
        /// Number of significant decimals the price has.  For example, in the
        /// case of numerators/denominators which require full precision, this
        /// number is large enough to represent the t-th numerator part of the
        /// fractional value.
        /// </summary>
        int NumDecimals { get; }

        /// <summary>
        /// Primary denominator - used when SecondaryDenominator is not 1 and
        /// when SecondaryDenominator is 1 (1s, hence one.)
        /// </summary>
        int PrimaryDenominator { get; }

        /// <summary>
        /// Secondary denominator - used when SecondaryDenominator is not 1.
        /// </summary>
        int SecondaryDenominator { get; }
    }
}
