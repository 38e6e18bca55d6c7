/*
 * Provides factory shortcuts, a shared two-decimal default, value equality over the three format
 * fields, and a step sequence derived from a format.
 */
using System.Collections.Generic;


namespace Ellevo.Data
{
	public static class PriceFormatUtils
	{
		public static PriceFormat Make(int numDecimals) => new StaticPriceFormat(numDecimals);
		public static PriceFormat Make(int primaryDenominator, int secondaryDenominator)
		{
			return new StaticPriceFormat(primaryDenominator, secondaryDenominator);
		}

		public static readonly PriceFormat DefaultFormatting = new StaticPriceFormat(2);

		public static bool Equals(PriceFormat pf1, PriceFormat pf2) => pf1 == null ? pf2 == null : pf2 != null && pf1.NumDecimals == pf2.NumDecimals && pf1.PrimaryDenominator == pf2.PrimaryDenominator && pf1.SecondaryDenominator == pf2.SecondaryDenominator;

		/// <summary>
		/// Lazily yields the secondary denominator when it is at least 1, then the primary one when
		/// it is not 1, then 100 forever, so callers must bound the sequence. A decimal format
		/// yields 1 followed by endless 100s, and null yields nothing.
		/// </summary>
		public static IEnumerable<int> GetSteps(this PriceFormat priceFormat)
		{
			if (priceFormat != null)
			{
				var n = priceFormat.SecondaryDenominator;
				if (n >= 1)
					yield return n;
				n = priceFormat.PrimaryDenominator;
				if (n != 1)
					yield return n;
				for (;;)
					yield return 100;
			}
		}
	}
}
