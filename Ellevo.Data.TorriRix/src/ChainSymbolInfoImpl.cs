/*
 * Chain symbol info built exactly like market symbol info, with chain equality decided by the base
 * market-symbol comparison.
 */
using QuadeRex.Collections;
using System;

namespace Ellevo.Data.TorriRix
{
  internal class ChainSymbolInfoImpl : MarketSymbolInfoImpl, ChainSymbolInfo
  {
    public ChainSymbolInfoImpl(SymbolSearchQueryResult symbolData, TimeZoneInfo timeZone, ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttributes) : base(symbolData, timeZone, nodeAttributes) { }

    public bool Equals(ChainSymbolInfo other) => base.Equals((MarketSymbolInfo)other);
  }
}
