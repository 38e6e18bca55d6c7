namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// How a price's integer value is scaled: decimal places (Natural .. TenBillionths), or a
    /// fraction of a base (BaseHalves ..). The server sends the code as an integer.
    /// </summary>
    public enum PriceBaseCode
    {
        Natural = 0,
        Tenths = 1,
        Hundredths = 2,
        Thousandths = 3,
        TenThousandths = 4,
        HundredThousandths = 5,
        Millionths = 6,
        TenMillionths = 7,
        HundredMillionths = 8,
        Billionths = 9,
        TenBillionths = 10,
        BaseTenths = 11,
        BaseHundredths = 12,
        BaseThousandths = 13,
        BaseTenThousandths = 14,
        BaseHundredThousandths = 15,
        BaseMillionths = 16,
        BaseTenMillionths = 17,
        BaseHundredMillionths = 18,
        BaseBillionths = 19,
        BaseTenthsOfQuarters = 20,
        BaseHalves = 21,
        BaseQuarters = 22,
        BaseEigths = 23,
        BaseSixteenths = 24,
        BaseThirtyseconds = 25,
        BaseSixtyfourths = 26,
        BaseHundredTwentyeighths = 27,
        BaseTwohundredFiftysixths = 28,
        BaseFivehundredTwelveths = 29,
        BaseHalvesOfThirtyseconds = 30,
        BaseQuartersOfThirtyseconds = 31,
        BaseHalvesOfSixtyfourths = 32,
        BaseThreehundredTwentieths = 33,
        Fraction256_10000 = 34,
        Fractional = 35,
        Base2 = 36,

        One = Natural,
        Ten = Tenths
    }
}
