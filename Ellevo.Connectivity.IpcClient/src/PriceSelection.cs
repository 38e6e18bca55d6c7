namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Price used by option analytics (<c>gv.underlierpriceselection</c>, <c>gv.contractpriceselection</c>);
    /// same order as the data model's price selection.
    /// </summary>
    public enum PriceSelection
    {
        Last = 0,
        Bid,
        Ask,
        Mid,
        Settle,
        Close,
        MostRecent
    }
}
