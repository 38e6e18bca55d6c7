/*
 * Declares the settings contracts for history and quote requests. IHistoryOptions bundles the
 * preferences, date options, symbols, metadata, time series, fields and moving-average intervals
 * of one request. IPreferences and IInsertQuoteOptions both extend MutualPreferences, so settings
 * common to both kinds of request are declared only once. MathOperation lists the arithmetic
 * operators along with the symbol each one shows as.
 */
using System;
using System.Collections.Generic;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Reflection;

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

    /// <summary>
    /// Implementations must supply value equality, so that two preference sets can be compared
    /// field by field.
    /// </summary>
    public interface IPreferences : MutualPreferences, IEquatable<IPreferences>
    {
        TimeSeriesOrder Order { get; set; }

        BlanksStrategy BlanksStrategy { get; set; }

        bool IncludeAverage { get; set; }

        bool IncludeStandardDeviation { get; set; }

        bool IncludeMinimum { get; set; }

        bool IncludeMaximum { get; set; }

        bool UnitCurrencyAlwaysVisible { get; set; }

        bool ShowDates { get; set; }

        bool ShowSymbolNameInHeader { get; set; }

        bool ShowDescriptionsInHeader { get; set; }

        StaticDataBehavior StaticData { get; set; }

        bool MarkStaticData { get; set; }

        bool SkipWeekendsWhenAggregating { get; set; }

        /// <summary>
        /// Unlike the neighbouring preferences, this and CloseAggregationMethod have no setter
        /// here, so the interface alone cannot change them.
        /// </summary>
        HighLowAggregationMethod HighLowAggregationMethod { get; }

        CloseAggregationMethod CloseAggregationMethod { get; }

        bool SettleForClose { get; set; }
    }

    public interface MutualPreferences
    {
        bool FirstTime { get; set; }

        QuotesDirection QuotesDirection { get; set; }

        ColumnDisplay ColumnDisplay { get; set; }

        TimeZoneDisplay TimeZoneDisplay { get; set; }

        bool KeepExistingFormatting { get; set; }

        bool ShowEmptyLineBelowHeader { get; set; }

        /// <summary>
        /// Precision is get-only in the shared contract, while IInsertQuoteOptions adds its own
        /// settable options-analytics precision.
        /// </summary>
        SymbolPrecision Precision { get; }
    }

    public enum MathOperation
    {
        /// <summary>
        /// MathFormula reads these display names through ToDisplayName to place the operator
        /// character between its two operands.
        /// </summary>
        [DisplayNameEx("-")] Substraction,
        [DisplayNameEx("+")] Addition,
        [DisplayNameEx("/")] Division,
        [DisplayNameEx("*")] Multiplication,

        /// <summary>
        /// Subtract has the same underlying value as Substraction (0), so the two names compare
        /// equal and cannot both appear as case labels in one switch.
        /// </summary>
        Subtract = Substraction
    }

}
