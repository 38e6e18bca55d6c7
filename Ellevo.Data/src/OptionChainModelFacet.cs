using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// A facet that serves as container for option chain models
    /// </summary>
    public interface OptionChainModelFacet : MarketConnection
    {
        /// <summary>
        /// Live Supported Option Chain Models
        ///</summary>
        LiveList<OptionChainModel> SupportedOptionChainModels { get; }
    }
}
