using System;
using System.Collections.Generic;
using Ellevo.Data;
using QuadeRex;

namespace Storm.Layout
{
    public interface IHistoryOptions
    {
        IPreferences Preferences
        {
            get;
        }

        IDateOptions DateOptions
        {
            get;
        }

        IList<SymbolData> Symbols
        {
            get;
        }

        IList<MarketSymbol> Metadata
        {
            get;
        }

        IList<TimeSeries> TimeSeries
        {
            get;
        }

        IList<string> Fields
        {
            get;
        }

        IList<int> MovingAverageIntervals
        {
            get;
        }

        string Description
        {
            get;
        }

        string MarkerName
        {
            get;
        }
    }

    public interface IInsertQuoteOptions : MutualPreferences
    {
        PriceSelection ContractPriceSelection { get; set; }

        PriceSelection UnderlyingPriceSelection { get; set; }

        string OptionCalculationModelCode { get; set; }

        double? InterestRate { get; set; }

        SymbolPrecision OptionsAnalyticsPrecision { get; set; }
    }

    public interface IPreferences : MutualPreferences, IEquatable<IPreferences>
    {
        TimeSeriesOrder Order { get; }

        BlanksStrategy BlanksStrategy { get; }

        bool IncludeAverage { get; }

        bool IncludeStandardDeviation { get; }

        bool IncludeMinimum { get; }

        bool IncludeMaximum { get; }

        bool UnitCurrencyAlwaysVisible { get; }

        bool ShowDates { get; }

        bool ShowSymbolNameInHeader { get; }

        bool ShowDescriptionsInHeader { get; }

        StaticDataBehavior StaticData { get; }

        bool MarkStaticData { get; }

        bool SkipWeekendsWhenAggregating { get; }

        HighLowAggregationMethod HighLowAggregationMethod { get; }

        CloseAggregationMethod CloseAggregationMethod { get; }

        bool SettleForClose { get; }
    }

    public interface MutualPreferences
    {
        bool FirstTime { get; set; }

        QuotesDirection QuotesDirection { get; set; }

        ColumnDisplay ColumnDisplay { get; set; }

        TimeZoneDisplay TimeZoneDisplay { get; set; }

        bool KeepExistingFormatting { get; set; }

        bool ShowEmptyLineBelowHeader { get; set; }

        SymbolPrecision Precision { get; }
    }

    public enum MathOperation
    {
        [DisplayNameEx("-")] Substraction,
        [DisplayNameEx("+")] Addition,
        [DisplayNameEx("/")] Division,
        [DisplayNameEx("*")] Multiplication
    }

}
