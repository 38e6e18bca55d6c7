using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The options of a quote, forward curve or matrix table, with the defaults of a new table.
    /// </summary>
    public class InsertQuoteOptions : IInsertQuoteOptions
    {
        public PriceSelection ContractPriceSelection { get; set; }
        public PriceSelection UnderlyingPriceSelection { get; set; }
        public string OptionCalculationModelCode { get; set; }
        public double? InterestRate { get; set; }
        public SymbolPrecision OptionsAnalyticsPrecision { get; set; } = SymbolPrecision.Normal;

        public bool FirstTime { get; set; }
        public QuotesDirection QuotesDirection { get; set; } = QuotesDirection.Instruments;
        public ColumnDisplay ColumnDisplay { get; set; } = ColumnDisplay.FieldsAndTimeStamps;
        public TimeZoneDisplay TimeZoneDisplay { get; set; } = TimeZoneDisplay.InstrumentTime;
        public bool KeepExistingFormatting { get; set; }
        public bool ShowEmptyLineBelowHeader { get; set; }
        public SymbolPrecision Precision { get; set; } = SymbolPrecision.Normal;
    }
}
