using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// A facet that identifies the client product to the server
    /// </summary>
    public interface ProductIdFacet : MarketConnection
    {
        void SetProductIds(IEnumerable<string> productIds);
        void SetUserAgent(string userAgent, string userAgentParams);
    }
}
