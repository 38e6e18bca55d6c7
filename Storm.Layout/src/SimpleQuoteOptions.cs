/*
 * A plain settable holder for quote insertion options together with the shared mutual preferences.
 * It can serve as either side of the InsertOptionsExt copy methods.
 */
using Ellevo.Data;

namespace Storm.Layout
{
    public class SimpleQuoteOptions : IInsertQuoteOptions, MutualPreferences
    {
        #region MutualPreferences impl

        public PriceSelection ContractPriceSelection { get; set; }
        public PriceSelection UnderlyingPriceSelection { get; set; }
        public string OptionCalculationModelCode { get; set; }
        public double? InterestRate { get; set; }
        public SymbolPrecision OptionsAnalyticsPrecision { get; set; }

        public bool FirstTime { get; set; }
        public QuotesDirection QuotesDirection { get; set; }
        public ColumnDisplay ColumnDisplay { get; set; }
        public TimeZoneDisplay TimeZoneDisplay { get; set; }
        public bool KeepExistingFormatting { get; set; }
        public bool ShowEmptyLineBelowHeader { get; set; }

        #endregion

        public SymbolPrecision Precision { get; }
    }
}
