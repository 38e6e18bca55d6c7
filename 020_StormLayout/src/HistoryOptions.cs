using QuadeRex;

namespace Storm.Layout
{
    public enum TimeSeriesOrder
    {
        [DisplayNameEx("Older to newer")]
        OlderToNewer,
        [DisplayNameEx("Newer to older")]
        NewerToOlder
    };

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
    };

    public enum ColumnDisplay
    {
        [DisplayNameEx("Hidden headers")]
        NotDisplayed,

        [DisplayNameEx("Plain headers")]
        Plain,

        [DisplayNameEx("Bold headers")]
        Bold
    };

    public enum DateDisplayMode
    {
        [DisplayNameEx("Symbol Names")]
        SymbolNames,

        [DisplayNameEx("Expiration Dates")]
        ExpirationDates,

        [DisplayNameEx("Continuous Symbol Names")]
        Continuous
    };

    public enum TimeZoneDisplay
    {
        UTC,
        Local,
        Publisher
    };

    public enum QuotesDirection
    {
        [DisplayNameEx("Symbols in rows")]
        SymbolsInRows,

        [DisplayNameEx("Symbols in columns")]
        SymbolsInColumns
    };

    public enum StaticDataBehavior
    {
        None,
        Simple
    };
}
