/*
 * Maps each PriceBaseCode to a preset StaticPriceFormat kept in a static readonly field, so every
 * call of Make for a given code returns the same shared instance instead of building a new one.
 * The presets use either a one-argument or a two-argument StaticPriceFormat constructor. Two of
 * the fields, Hundredths and BaseHundredths, hold the very same object. The class also forwards
 * its default format and its equality test to the PriceFormatUtils of Ellevo.Data.
 */
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	static class PriceFormatUtils
	{
		public static StaticPriceFormat Make(PriceBaseCode code)
		{
			// The eleven codes from Natural through TenBillionths all fall through to the single
			// Natural preset, so Make(Tenths) and Make(Billionths) return the same reference as
			// Make(Natural). Every Base code returns its own field.
			switch (code)
			{
				case PriceBaseCode.Natural:
				case PriceBaseCode.Tenths:
				case PriceBaseCode.Hundredths:
				case PriceBaseCode.Thousandths:
				case PriceBaseCode.TenThousandths:
				case PriceBaseCode.HundredThousandths:
				case PriceBaseCode.Millionths:
				case PriceBaseCode.TenMillionths:
				case PriceBaseCode.HundredMillionths:
				case PriceBaseCode.Billionths:
				case PriceBaseCode.TenBillionths:
					return Natural;
				case PriceBaseCode.BaseTenths:
					return BaseTenths;
				case PriceBaseCode.BaseTenthsOfQuarters:
					return BaseTenthsOfQuarters;
				case PriceBaseCode.BaseHundredths:
					return BaseHundredths;
				case PriceBaseCode.BaseThousandths:
					return BaseThousandths;
				case PriceBaseCode.BaseTenThousandths:
					return BaseTenThousandths;
				case PriceBaseCode.BaseHundredThousandths:
					return BaseHundredThousandths;
				case PriceBaseCode.BaseMillionths:
					return BaseMillionths;
				case PriceBaseCode.BaseTenMillionths:
					return BaseTenMillionths;
				case PriceBaseCode.BaseHundredMillionths:
					return BaseHundredMillionths;
				case PriceBaseCode.BaseBillionths:
					return BaseBillionths;
				case PriceBaseCode.BaseHalves:
					return BaseHalves;
				case PriceBaseCode.BaseQuarters:
					return BaseQuarters;
				case PriceBaseCode.BaseEigths:
					return BaseEigths;
				case PriceBaseCode.BaseSixteenths:
					return BaseSixteenths;
				case PriceBaseCode.BaseThirtyseconds:
					return BaseThirtyseconds;
				case PriceBaseCode.BaseSixtyfourths:
					return BaseSixtyfourths;
				case PriceBaseCode.BaseHalvesOfThirtyseconds:
					return BaseHalvesOfThirtyseconds;
				case PriceBaseCode.BaseHundredTwentyeighths:
					return BaseHundredTwentyeighths;
				case PriceBaseCode.BaseQuartersOfThirtyseconds:
					return BaseQuartersOfThirtyseconds;
				case PriceBaseCode.BaseHalvesOfSixtyfourths:
					return BaseHalvesOfSixtyfourths;
				case PriceBaseCode.BaseTwohundredFiftysixths:
					return BaseTwohundredFiftysixths;
				case PriceBaseCode.BaseFivehundredTwelveths:
					return BaseFivehundredTwelveths;
				case PriceBaseCode.BaseThreehundredTwentieths:
					return BaseThreehundredTwentieths;
			}
			// Reached for any code without a case, including an undefined number cast to
			// PriceBaseCode, so callers must be ready for a null result.
			return null;
		}

		// The shared default and the value equality of Ellevo.Data's PriceFormatUtils, which this class hides in this namespace.
		public static readonly PriceFormat DefaultFormatting = Ellevo.Data.PriceFormatUtils.DefaultFormatting;
		public static bool Equals(PriceFormat pf1, PriceFormat pf2) => Ellevo.Data.PriceFormatUtils.Equals(pf1, pf2);

		/// <summary>
		/// Static field initializers run in declaration order. Hundredths must therefore stay above
		/// BaseHundredths: placed below it, BaseHundredths would copy a still-null field.
		/// </summary>
		public static readonly StaticPriceFormat Natural = new StaticPriceFormat(0);
		public static readonly StaticPriceFormat Hundredths = new StaticPriceFormat(2);

		public static readonly StaticPriceFormat BaseTenths = new StaticPriceFormat(1);
		/// <summary>
		/// Built with the same argument 3 as BaseThousandths but as a separate object, so the two
		/// presets differ by reference even though they were constructed alike.
		/// </summary>
		public static readonly StaticPriceFormat BaseTenthsOfQuarters = new StaticPriceFormat(3);
		/// <summary>
		/// Reuses the Hundredths instance, so Make(PriceBaseCode.BaseHundredths) and the Hundredths
		/// field are one and the same reference.
		/// </summary>
		public static readonly StaticPriceFormat BaseHundredths = Hundredths;
        public static readonly StaticPriceFormat BaseThousandths = new StaticPriceFormat(3);
		public static readonly StaticPriceFormat BaseTenThousandths = new StaticPriceFormat(4);
		public static readonly StaticPriceFormat BaseHundredThousandths = new StaticPriceFormat(5);
		public static readonly StaticPriceFormat BaseMillionths = new StaticPriceFormat(6);
		public static readonly StaticPriceFormat BaseTenMillionths = new StaticPriceFormat(7);
		public static readonly StaticPriceFormat BaseHundredMillionths = new StaticPriceFormat(8);
		public static readonly StaticPriceFormat BaseBillionths = new StaticPriceFormat(9);
		/// <summary>
		/// The presets from here on pass a second constructor argument. For example,
		/// BaseThirtyseconds passes 32 and 0, while BaseHalvesOfThirtyseconds and
		/// BaseQuartersOfThirtyseconds pass 32 with 2 and 4.
		/// </summary>
		public static readonly StaticPriceFormat BaseHalves = new StaticPriceFormat(2, 0);
		public static readonly StaticPriceFormat BaseQuarters = new StaticPriceFormat(4, 0);
		public static readonly StaticPriceFormat BaseEigths = new StaticPriceFormat(8, 0);
		public static readonly StaticPriceFormat BaseSixteenths = new StaticPriceFormat(16, 0);
		public static readonly StaticPriceFormat BaseThirtyseconds = new StaticPriceFormat(32, 0);
		public static readonly StaticPriceFormat BaseSixtyfourths = new StaticPriceFormat(64, 0);
		public static readonly StaticPriceFormat BaseHalvesOfThirtyseconds = new StaticPriceFormat(32, 2);
		public static readonly StaticPriceFormat BaseHundredTwentyeighths = new StaticPriceFormat(128, 0);
		public static readonly StaticPriceFormat BaseQuartersOfThirtyseconds = new StaticPriceFormat(32, 4);
		public static readonly StaticPriceFormat BaseHalvesOfSixtyfourths = new StaticPriceFormat(64, 2);
		public static readonly StaticPriceFormat BaseTwohundredFiftysixths = new StaticPriceFormat(256, 0);
		public static readonly StaticPriceFormat BaseFivehundredTwelveths = new StaticPriceFormat(512, 0);
		/// <summary>
		/// This is the only preset whose first argument, 320, is not a power of two among the
		/// two-argument presets.
		/// </summary>
		public static readonly StaticPriceFormat BaseThreehundredTwentieths = new StaticPriceFormat(320, 0);
	}
}
