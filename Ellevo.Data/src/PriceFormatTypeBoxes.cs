/*
 * Keeps one shared boxed object for each PriceFormatType value, and Box returns that shared object
 * instead of boxing the value again.
 */
using System;

namespace Ellevo.Data
{
	public static class PriceFormatTypeBoxes
	{
		public static object Default { get; } = PriceFormatType.Default;
		public static object Decimal { get; } = PriceFormatType.Decimal;
		public static object Vulgar { get; } = PriceFormatType.Vulgar;

		public static object Box(this PriceFormatType value)
		{
			switch (value)
			{
				case PriceFormatType.Default:
					return Default;
				case PriceFormatType.Decimal:
					return Decimal;
				case PriceFormatType.Vulgar:
					return Vulgar;
			}
			// Any other value, such as an integer cast to PriceFormatType, throws here instead of
			// being boxed.
			throw new NotSupportedException(string.Format("Unsupported " + nameof(PriceFormatType) + " value ({0}).", value));
		}
	}
}
