/*
 * Curve-series preferences object handed to MvCurveConfig for a GDM curve-series conversion.
 * GdmCurvesManager creates one per conversion and sets only time-zone display, quotes direction
 * and formatting retention; everything else keeps its initial value.
 */
using System.ComponentModel;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion
{
    public class ConversionCurveSeriesPreferences : ICurveSeriesPreferences
    {
        /// <summary>
        /// Starts at ExpirationDate rather than the enum's default member, so a freshly created
        /// object already shows expiration dates in columns.
        /// </summary>
        private ColumnDisplay _columnDisplay = ColumnDisplay.ExpirationDate;
        /// <summary>
        /// Starts with only the description in the header unless a caller changes it.
        /// </summary>
        private CurveSeriesHeaderOutputParts _headerOutputParts = CurveSeriesHeaderOutputParts.Description;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool FirstTime { get; set; }
        public QuotesDirection QuotesDirection { get; set; }
        public TimeZoneDisplay TimeZoneDisplay { get; set; }
        public bool KeepExistingFormatting { get; set; }
        public bool ShowEmptyLineBelowHeader { get; set; }
        public SymbolPrecision Precision { get; }
        public TimeSeriesOrder TimeLineOrder { get; set; }
        public bool SkipWeekends { get; set; }
        public bool CurveDatesInSeparateRow { get; set; }
        public BlanksStrategy BlanksStrategy { get; set; }
        public StaticDataBehavior StaticData { get; set; }
        public bool MarkStaticData { get; set; }

        public ColumnDisplay ColumnDisplay
        {
            get => _columnDisplay;
            set => _columnDisplay = value;
        }

        public CurveSeriesHeaderOutputParts HeaderOutputParts
        {
            get => _headerOutputParts;
            set => _headerOutputParts = value;
        }
    }
}
