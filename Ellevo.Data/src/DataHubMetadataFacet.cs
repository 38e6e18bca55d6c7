namespace Ellevo.Data
{
    /// <summary>
    /// Exposes DataHub metadata related information.
    /// </summary>
    public interface DataHubMetadataFacet : MarketConnection
    {
        /// <summary>
        /// Returns base URL for a DataHub.
        /// </summary>
        SynchronizedResult<string> GetDataHubBaseUrl(string brandingId);
    }
}
