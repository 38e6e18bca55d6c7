namespace Ellevo.Data
{
    /// <summary>
    /// Types of seasonal studies
    /// </summary>
    public enum SeasonalType
    {
        Daily,
        Weekly,
        Monthly,

        // The layouts' names of the ranges above, and the curve series' seasonal studies.
        Day = Daily,
        Week = Weekly,
        Month = Monthly,
        Seasonal,
        CrossSeasonal,
        OneDay,
        DailyWithGaps
    }
}
