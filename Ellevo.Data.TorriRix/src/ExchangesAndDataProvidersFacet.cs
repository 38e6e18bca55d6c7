namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The exchanges and the data providers of a connection, and their indexers.
    /// </summary>
    public interface ExchangesAndDataProvidersFacet : ExchangesFacet, DataProvidersFacet
    {
    }
}
