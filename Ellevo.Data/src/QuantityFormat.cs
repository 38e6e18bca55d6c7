/*
 * Formats integer quantities as plain numbers, as grouped numbers, or scaled to thousands or
 * millions with a K or M suffix. The format type's integer value indexes the pattern table
 * directly. For suffix types, a quantity whose absolute value reaches one million moves to the M
 * pattern two slots further on. Each overload exists with and without an IFormatProvider; without
 * one, the current culture decides separators.
 */
using System;

namespace Ellevo.Data
{
	public static class QuantityFormat
	{
		/// <summary>
		/// The order matters: the index equals the QuantityFormatType value, and each K pattern
		/// sits exactly __mFormatsOffset slots before its M counterpart.
		/// </summary>
		private static readonly string[] __formats =
		{
			"{0}", //"None
			"{0:N0}", // "DigitGrouping
			"{0:0.0}K", // "KSuffix
			"{0:N1}K", // "KSuffixWithGrouping
			"{0:0.0}M", // "MSuffix
			"{0:N1}M", // "MSuffixWithGrouping
		};

		public static readonly QuantityFormatType DefaultType = QuantityFormatType.DigitGrouping;

		public static bool HasFlag(this QuantityFormatType type, QuantityFormatType other) => (type & other) != 0;
		private const double __thousand = 1000d;
		private const double __million = 1000000d;
		private const int __mFormatsOffset = 2;

		private static string Format(object quantity, int formatNo) => string.Format(__formats[formatNo], quantity);
		private static string Format(object quantity, int formatNo, IFormatProvider formatProvider) => string.Format(formatProvider, __formats[formatNo], quantity);

		/// <summary>
		/// Take type value 2 ("{0:0.0}K") as an example. 2,500 prints 2.5K; 1,500,000 switches to
		/// slot 4 and prints 1.5M. 999,950 stays in K and rounds to 1000.0K, and 500 prints 0.5K.
		/// </summary>
		public static string ToString(this long quantity, QuantityFormatType quantityFormatType)
		{
			var f = (int)quantityFormatType;
			return quantityFormatType.HasFlag(QuantityFormatType.Suffix)
				? Math.Abs(quantity) >= 1000000L
					? Format(quantity / __million, f + __mFormatsOffset)
					: Format(quantity / __thousand, f)
				: Format(quantity, f);
		}
		public static string ToString(this int quantity, QuantityFormatType quantityFormatType)
		{
			var f = (int)quantityFormatType;
			return quantityFormatType.HasFlag(QuantityFormatType.Suffix)
				? Math.Abs(quantity) >= 1000000
					? Format(quantity / __million, f + __mFormatsOffset)
					: Format(quantity / __thousand, f)
				: Format(quantity, f);
		}
		public static string ToString(this uint quantity, QuantityFormatType quantityFormatType)
		{
			var f = (int)quantityFormatType;
			return quantityFormatType.HasFlag(QuantityFormatType.Suffix)
				? Math.Abs(quantity) >= 1000000L
					? Format(quantity / __million, f + __mFormatsOffset)
					: Format(quantity / __thousand, f)
				: Format(quantity, f);
		}
		/// <summary>
		/// Without an M branch, short always uses K, so its largest value, 32767, prints 32.8K.
		/// </summary>
		public static string ToString(this short quantity, QuantityFormatType quantityFormatType) => Format(quantityFormatType.HasFlag(QuantityFormatType.Suffix) ? quantity / __thousand : quantity, (int)quantityFormatType);

		/// <summary>
		/// Same selection as above; the provider only controls grouping and decimal separators.
		/// </summary>
		public static string ToString(this long quantity, QuantityFormatType quantityFormatType, IFormatProvider formatProvider)
		{
			var f = (int)quantityFormatType;
			return quantityFormatType.HasFlag(QuantityFormatType.Suffix)
				? Math.Abs(quantity) >= 1000000L
					? Format(quantity / __million, f + __mFormatsOffset, formatProvider)
					: Format(quantity / __thousand, f, formatProvider)
				: Format(quantity, f, formatProvider);
		}
		public static string ToString(this int quantity, QuantityFormatType quantityFormatType, IFormatProvider formatProvider)
		{
			var f = (int)quantityFormatType;
			return quantityFormatType.HasFlag(QuantityFormatType.Suffix)
				? Math.Abs(quantity) >= 1000000
					? Format(quantity / __million, f + __mFormatsOffset, formatProvider)
					: Format(quantity / __thousand, f, formatProvider)
				: Format(quantity, f, formatProvider);
		}
		public static string ToString(this uint quantity, QuantityFormatType quantityFormatType, IFormatProvider formatProvider)
		{
			var f = (int)quantityFormatType;
			return quantityFormatType.HasFlag(QuantityFormatType.Suffix)
				? Math.Abs(quantity) >= 1000000L
					? Format(quantity / __million, f + __mFormatsOffset, formatProvider)
					: Format(quantity / __thousand, f, formatProvider)
				: Format(quantity, f, formatProvider);
		}
		public static string ToString(this short quantity, QuantityFormatType quantityFormatType, IFormatProvider formatProvider) => Format(quantityFormatType.HasFlag(QuantityFormatType.Suffix) ? quantity / __thousand : quantity, (int)quantityFormatType, formatProvider);
	}
}
