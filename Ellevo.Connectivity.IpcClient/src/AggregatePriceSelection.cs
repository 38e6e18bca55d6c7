namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Price an aggregate series returns (<c>gv.aggregate.priceselection</c>).
    /// </summary>
    public enum AggregatePriceSelection
    {
        AveragePrice = 0,
        LastPrice = 1
    }
}
