using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// A facet that provides the native frequency of symbols
    /// </summary>
    public interface NativeFrequencyFacet : MarketConnection
    {
        /// <summary>
        /// Get native frequency for symbol
        /// </summary>
        SynchronizedResult<VeldeliaSymbolFrequency> GetFrequency(SymbolEntity symbol, string curveDate);
    }
}
