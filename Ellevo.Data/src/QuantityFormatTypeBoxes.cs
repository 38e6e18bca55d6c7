/*
 * Returns preallocated boxed QuantityFormatType values, so boxing one of the three known values
 * never allocates a new object.
 */
using System;

namespace Ellevo.Data
{
	public static class QuantityFormatTypeBoxes
	{
		public static object Box(this QuantityFormatType formatType)
		{
			switch (formatType)
			{
				case QuantityFormatType.None:
					return None;
				case QuantityFormatType.DigitGrouping:
					return DigitGrouping;
				case QuantityFormatType.Suffix:
					return Suffix;
			}
			throw new NotSupportedException($"Unsupported {nameof(QuantityFormatType)} value - {formatType}");
		}

		/// <summary>
		/// Each property holds one boxed instance created at type initialization, so Box returns
		/// the same reference for the same value.
		/// </summary>
		public static object DigitGrouping { get; } = QuantityFormatType.DigitGrouping;
		public static object None { get; } = QuantityFormatType.None;
		public static object Suffix { get; } = QuantityFormatType.Suffix;
	}
}
