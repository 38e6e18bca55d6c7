using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Root symbols of one exchange
    /// </summary>
    public interface PerExchangeRoots : IReadOnlyListEx<RootSymbolInfo>
    {
        string ExchangeCode { get; }
        string ExchangeName { get; }
    }
}
