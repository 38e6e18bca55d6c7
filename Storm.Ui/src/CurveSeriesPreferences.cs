using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The options of a curve series table, with the defaults of a new table.
    /// </summary>
    public class CurveSeriesPreferences : ICurveSeriesPreferences
    {
        public TimeSeriesOrder TimeLineOrder { get; set; } = InsertTimeSeriesOptionsBase.DefaultOrder;
        public bool SkipWeekends { get; set; }
        public bool CurveDatesInSeparateRow { get; set; }
        public BlanksStrategy BlanksStrategy { get; set; } = InsertTimeSeriesOptionsBase.DefaultBlanksStrategy;
        public CurveSeriesHeaderOutputParts HeaderOutputParts { get; set; } = CurveSeriesHeaderOutputParts.Description;
        public StaticDataBehavior StaticData { get; set; } = InsertTimeSeriesOptionsBase.DefaultStaticData;
        public bool MarkStaticData { get; set; }

        public bool FirstTime { get; set; }
        public QuotesDirection QuotesDirection { get; set; } = InsertTimeSeriesOptionsBase.DefaultQuotesDirection;
        public ColumnDisplay ColumnDisplay { get; set; } = InsertTimeSeriesOptionsBase.DefaultColumnDisplay;
        public TimeZoneDisplay TimeZoneDisplay { get; set; } = InsertTimeSeriesOptionsBase.DefaultTimeZoneDisplay;
        public bool KeepExistingFormatting { get; set; }
        public bool ShowEmptyLineBelowHeader { get; set; }
        public SymbolPrecision Precision { get; set; } = InsertTimeSeriesOptionsBase.DefaultPrecision;
    }
}
