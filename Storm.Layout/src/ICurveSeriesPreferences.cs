namespace Storm.Layout
{
    /// <summary>
    /// The options of a curve series table (implemented by the add-in's stored preferences).
    /// </summary>
    public interface ICurveSeriesPreferences : MutualPreferences
    {
        TimeSeriesOrder TimeLineOrder { get; set; }

        bool SkipWeekends { get; set; }

        bool CurveDatesInSeparateRow { get; set; }

        BlanksStrategy BlanksStrategy { get; set; }

        CurveSeriesHeaderOutputParts HeaderOutputParts { get; set; }

        StaticDataBehavior StaticData { get; set; }

        bool MarkStaticData { get; set; }
    }
}
