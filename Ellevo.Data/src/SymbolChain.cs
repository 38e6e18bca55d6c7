using System;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Observable list of the symbols of a chain
    /// </summary>
    public interface LiveSymbolChainSymbols : WithSynchronizationStatus, IDisposable
    {
        IReadOnlyListEx<SymbolEntity> Symbols { get; }
        IReadOnlyListEx<ChainSymbolInfo> SymbolsInfo { get; }
    }

    /// <summary>
    /// A facet that provides the symbols of a chain
    /// </summary>
    public interface SymbolChainFacet : MarketConnection
    {
        LiveSymbolChainSymbols GetChainSymbols(ChainUnderlierEntity rootOrUnderlier);
    }
}
