/*
 * Defines the option sets for laying out a history query: time order, blank filling, column
 * headers, contract naming, time zone, quote orientation and static data. The main members take
 * implicit values counting up from zero, and some carry a DisplayNameEx label. Each alias after
 * them is set equal to a main member, so both names hold the same number and compare equal.
 * Inserting a member among the unaliased ones shifts every later value, and the aliases move with
 * it.
 */
using QuadeRex;
using QuadeRex.Reflection;

namespace Storm.Layout
{
    /// <summary>
    /// OlderToNewer is 0 and NewerToOlder is 1, so default(TimeSeriesOrder) means older to newer,
    /// and each of the nine aliases equals one of these two.
    /// </summary>
    public enum TimeSeriesOrder
    {
        [DisplayNameEx("Older to newer")]
        OlderToNewer,
        [DisplayNameEx("Newer to older")]
        NewerToOlder,

        Asc = OlderToNewer,
        Ascending = OlderToNewer,
        DateAscending = OlderToNewer,
        BeginToEnd = OlderToNewer,
        Descending = NewerToOlder,
        DateDescending = NewerToOlder,
        EndToBegin = NewerToOlder,
        MostRecentFirst = NewerToOlder,
        TopRecent = NewerToOlder
    };

    /// <summary>
    /// Values run from LeaveBlanks = 0 to UsingCustomValue = 11; only the first six members carry a
    /// display label.
    /// </summary>
    public enum BlanksStrategy
    {
        [DisplayNameEx("Leave blank")]
        LeaveBlanks,

        [DisplayNameEx("Fill forward")]
        UsePrevious,

        [DisplayNameEx("Fill forward projected")]
        UsePreviousProjected,

        [DisplayNameEx("Fill backward")]
        UseNext,

        [DisplayNameEx("Interpolate")]
        Interpolate,

        [DisplayNameEx("Show #N/A")]
        NotAvailable,

        InsertBlankRows,
        CompressTimeline,
        DontUse,
        IncludingMissingData,
        SkipAllCell,
        UsingCustomValue,

        /// <summary>
        /// Default and the other leave-blank aliases are 0, so an unset BlanksStrategy leaves gaps
        /// blank; FillForward, PrevValue, LastValue, ValueFromThePreviousCell and RowAbove all
        /// equal UsePrevious = 1.
        /// </summary>
        Default = LeaveBlanks,
        NoFilling = LeaveBlanks,
        Blank = LeaveBlanks,
        AsBlanks = LeaveBlanks,
        UseBlanks = LeaveBlanks,
        Gaps = LeaveBlanks,
        FillForward = UsePrevious,
        PrevValue = UsePrevious,
        LastValue = UsePrevious,
        ValueFromThePreviousCell = UsePrevious,
        RowAbove = UsePrevious,
        FillBackward = UseNext,
        NextValue = UseNext,
        ValueFromTheNextCell = UseNext,
        RowBelow = UseNext,
        Interpolation = Interpolate,
        ReturnNA = NotAvailable,
        NaN = NotAvailable
    };

    public enum ColumnDisplay
    {
        [DisplayNameEx("Hidden headers")]
        NotDisplayed,

        [DisplayNameEx("Plain headers")]
        Plain,

        [DisplayNameEx("Bold headers")]
        Bold,

        /// <summary>
        /// Default is a separate member with value 3 and is not an alias; default(ColumnDisplay) is
        /// NotDisplayed = 0.
        /// </summary>
        Default,
        Headings,
        Fields,
        FieldNames,
        FieldLabel,
        FieldsAndTimeStamps,
        Date,
        ExpirationDate,
        Ticker,
        Bid,
        Horizontal,
        Intraday,

        None = NotDisplayed,
        Hide = NotDisplayed,
        Never = NotDisplayed,
        DontShowColumns = NotDisplayed,
        ColumnHeadersBold = Bold
    };

    public enum DateDisplayMode
    {
        [DisplayNameEx("Symbol Names")]
        SymbolNames,

        [DisplayNameEx("Expiration Dates")]
        ExpirationDates,

        [DisplayNameEx("Continuous Symbol Names")]
        Continuous,

        ContractName = SymbolNames,
        FuturesMonth = ExpirationDates,
        ForwardCurveContract = Continuous
    };

    /// <summary>
    /// None of these members carries a display label.
    /// </summary>
    public enum TimeZoneDisplay
    {
        UTC,
        Local,
        Publisher,

        Utc = UTC,
        Gmt = UTC,
        // The symbol's own time zone, as the data arrive.
        InstrumentTime = Publisher,
        Exchange = Publisher,
        Named = Publisher,
        TimeSeries = Publisher,
        AsReceived = Publisher,
        Ignore = Publisher
    };

    public enum QuotesDirection
    {
        [DisplayNameEx("Symbols in rows")]
        SymbolsInRows,

        [DisplayNameEx("Symbols in columns")]
        SymbolsInColumns,

        Historic,
        Instruments,
        None,
        Vertical,
        VerticalBackward,
        /// <summary>
        /// Horizontal is its own value, 7, and equals neither SymbolsInRows nor SymbolsInColumns.
        /// </summary>
        Horizontal,
        HorizontalForward,
        Down,

        SymbolsInRow = SymbolsInRows,
        InRows = SymbolsInRows,
        Rows = SymbolsInRows,
        Row = SymbolsInRows,
        RowWise = SymbolsInRows,
        SymbolsInColumn = SymbolsInColumns,
        InColumns = SymbolsInColumns,
        Columns = SymbolsInColumns,
        Column = SymbolsInColumns
    };

    public enum StaticDataBehavior
    {
        None,
        Simple,

        /// <summary>
        /// Dynamic and Omit equal None = 0, which is also default(StaticDataBehavior).
        /// </summary>
        Dynamic = None,
        Omit = None,
        // Values read once from the series.
        FreezeAsSnapshot = Simple,
        OnlyStatic = Simple,
        Act = Simple,
        Refresh = Simple
    };
}
