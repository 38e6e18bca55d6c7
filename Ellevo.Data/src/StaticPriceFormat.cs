/*
 * Formats prices either as plain decimals or as fractional ticks built from a primary denominator
 * and an optional secondary one. Each constructor fixes the three format fields and precomputes
 * the main pattern. Format then picks a path: decimal formats use .NET numeric patterns, Vulgar
 * builds a reduced fraction from a rounded tick count, and the remaining style fills a
 * whole'ticks.subticks pattern. Decimal patterns for fractional formats and the negative tick
 * pattern are built on first use and cached.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using QuadeRex;

namespace Ellevo.Data
{
	public class StaticPriceFormat : PriceFormat, IPriceFormattable, IEquatable<PriceFormat>
	{
		public StaticPriceFormat(int numDecimals)
		{
			NumDecimals = numDecimals;
			PrimaryDenominator = SecondaryDenominator = 1;
			(_formatString, _separatedThousandsFormatString) = CreateDecimalFormatStrings(numDecimals);
		}

		/// <summary>
		/// Denominators below 1 are clamped to 1. NumDecimals comes from the combined tick size: 32
		/// and 4 give 1/128 = 0.0078125, so 7 decimals.
		/// </summary>
		public StaticPriceFormat(int primaryDenominator, int secondaryDenominator)
		{
			PrimaryDenominator = Math.Max(primaryDenominator, 1);
			SecondaryDenominator = Math.Max(secondaryDenominator, 1);
			NumDecimals = GetDecimalPlacesNum(PrimaryDenominator * SecondaryDenominator);
			_formatString = CreateFractionalFormatString(PrimaryDenominator, SecondaryDenominator);
		}

		/// <summary>
		/// Counts the digits after the point in 1/n printed with the invariant culture. For
		/// example, 1/32 = 0.03125 gives 5 and n = 1 gives 0.
		/// </summary>
		private int GetDecimalPlacesNum(int primaryDenominator)
		{
			var primeTickVal = 1.0 / primaryDenominator;
			var splitPriceVal = primeTickVal.ToString(CultureInfo.InvariantCulture).Split('.');
			return splitPriceVal.Length > 1 ? splitPriceVal[1].Length : 0;
		}
		public StaticPriceFormat(PriceFormat value)
		{
			NumDecimals = value.NumDecimals;
			PrimaryDenominator = value.PrimaryDenominator;
			SecondaryDenominator = value.SecondaryDenominator;
			if (IsDecimal)
				(_formatString, _separatedThousandsFormatString) = CreateDecimalFormatStrings(NumDecimals);
			else
				_formatString = CreateFractionalFormatString(PrimaryDenominator, SecondaryDenominator);
		}

		public bool IsDecimal => PrimaryDenominator <= 1 && SecondaryDenominator <= 1;

		/// <summary>
		/// Gives the ticks per whole unit: 10^NumDecimals for decimal formats (100 for two places),
		/// otherwise the denominator product (128 for 32 and 4).
		/// </summary>
		public long ToLongMultiplier => IsDecimal ? (long)Math.Pow(10, NumDecimals) : PrimaryDenominator * SecondaryDenominator;

		public int NumDecimals { get; private set; }
		public int PrimaryDenominator { get; private set; }
		public int SecondaryDenominator { get; private set; }

		private string EnsureDecimalFormatStrings(bool useThousandsSeparator)
		{
			if (_decimalFormatString == null)
			{
				(_decimalFormatString, _separatedThousandsDecimalFormatString) = CreateDecimalFormatStrings(NumDecimals);
			}

			return useThousandsSeparator ? _separatedThousandsDecimalFormatString : _decimalFormatString;
		}
		private string EnsureNegativeFormatString()
		{
			if (_negativeFormatString == null)
				_negativeFormatString = "-" + _formatString;
			return _negativeFormatString;
		}

		public string Format(double price, PriceFormatType formatType, string overrideFormat = null, bool separateThousands = false)
		{
			if (IsDecimal)
				return price.ToString(overrideFormat ?? (separateThousands ? _separatedThousandsFormatString : _formatString));

			if (formatType == PriceFormatType.Decimal)
				return price.ToString(overrideFormat ?? EnsureDecimalFormatStrings(separateThousands));

			var denominator = PrimaryDenominator * SecondaryDenominator;
			// Turns the price into a whole number of smallest ticks; Math.Round sends exact halves
			// to the even neighbour.
			var intValue = (long)Math.Round(price * denominator);

			if (formatType == PriceFormatType.Vulgar)
			{
				// With denominator 32, price 2.25 gives 72 ticks, a whole part of 2 and a
				// remainder of 8, and gcd 8 reduces that to 1/4.
				var primaryValue = intValue / denominator;
				var secondaryValue = (int)intValue % denominator;
				if (secondaryValue == 0) // Whole value
					return primaryValue.ToString();

				// Try simplify the fraction
				var gcd = MathUtilities.GetGCD(secondaryValue, denominator);
				if (gcd > 1)
				{
					secondaryValue /= gcd;
					denominator /= gcd;
				}

				var denomText = GetFractionNumber(denominator, __subscriptDigits, 0);
				var numText = GetFractionNumber(secondaryValue, __normalDigits, 1);
				// Below one whole, primaryValue is 0 and cannot carry a sign, so the minus is
				// taken from the tick count instead.
				return primaryValue == 0
					? intValue < 0 ? "-" + numText + "\u200a⁄" + denomText : numText + "\u200a⁄" + denomText
					: $"{primaryValue} {numText}\u200a⁄{denomText}";
			}

			var formatString = intValue < 0 ? EnsureNegativeFormatString() : _formatString;
			// The sign lives in the chosen pattern, so digits come from the absolute value.
			// long.MinValue, where Math.Abs would throw, is clamped to long.MaxValue.
			intValue = intValue > long.MinValue ? Math.Abs(intValue) : long.MaxValue;
			if (SecondaryDenominator > 1)
			{
				// For 32 and 4, 101.5078125 is 12993 ticks. 12993 % 4 = 1 and 12993 / 4 = 3248;
				// then 3248 % 32 = 16 and 3248 / 32 = 101, so the result is 101'16.1.
				var nominator = (int)(intValue % SecondaryDenominator);
				intValue /= SecondaryDenominator;
				var mid = (int)(intValue % PrimaryDenominator);
				intValue /= PrimaryDenominator;
				return string.Format(formatString, intValue, mid, nominator);
			}
			var n = (int)(intValue % PrimaryDenominator);
			intValue /= PrimaryDenominator;
			return string.Format(formatString, intValue, n);
		}

		public override bool Equals(object obj) => PriceFormatUtils.Equals(this, obj as PriceFormat);
		public bool Equals(PriceFormat other) => PriceFormatUtils.Equals(this, other);
		public override int GetHashCode() => NumDecimals.GetHashCode() ^ PrimaryDenominator.GetHashCode() ^ SecondaryDenominator.GetHashCode();

		private static (string formatString, string specifiedFormatString) CreateDecimalFormatStrings(int numDecimals)
		{
			var specifiedFormatString = string.Format("N{0}", numDecimals);
			// For 2 this yields the pair "0.00" and "N2", and for 0 the pair "0" and "N0". The N
			// form adds the culture's thousands separators.
			return numDecimals == 0 ? ("0", specifiedFormatString) : $"0.{new string('0', numDecimals)}".With(t => (t, specifiedFormatString));
		}


		private static string CreateFractionalFormatString(int primary, int secondary)
		{
			return secondary > 1
				? $"{{0}}'{{1:{new string('0', GetNumDecimals(primary))}}}.{{2:{new string('0', GetNumDecimals(secondary))}}}"
				: $"{{0}}'{{1:{new string('0', GetNumDecimals(primary))}}}";
		}

		[SuppressMessage("ReSharper", "UnusedParameter.Local")]
		private static int GetNumDecimals(int number)
		{
			// Finds the smallest i with 10^i >= number, which is the digit count needed for values
			// below number: 32 gives 2, 10 gives 1, and 1 or less gives 0.
			for (int i = 0, f = 1; ; i++, f *= 10)
				if (number <= f)
					return i;
		}

		private const string __normalDigits = "0123456789";
		private const string __subscriptDigits = "₀₁₂₃₄₅₆₇₈₉";
		private const string __superscriptDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹";

		[SuppressMessage("ReSharper", "UnusedParameter.Local")]
		private static string GetFractionNumber(int value, string digits, int minDigits)
		{
			if (value < 0)
				value = Math.Abs(value);

			string s = null;
			for (; value > 0; value /= 10, minDigits--)
				s = digits[value % 10] + s;
			// Left-pads with the set's zero digit up to minDigits; a value of 0 with no minimum
			// yields an empty string.
			return minDigits > 0 ? new string(digits[0], minDigits) + s : s ?? string.Empty;
		}

		private readonly string _formatString;
		private readonly string _separatedThousandsFormatString;

		private string _negativeFormatString;
		private string _decimalFormatString;
		private string _separatedThousandsDecimalFormatString;
	}
}
