/*
 * Waits for symbol search and then for precision on the given symbols, returning the same symbols
 * unchanged.
 */
using System.Collections.Generic;

namespace Storm.Ui
{
    internal class QuoteFetcher : ChainedBarrier<SelectedSymbol, SelectedSymbol, SelectedSymbol, SelectedSymbol>
    {
        public QuoteFetcher(IEnumerable<SelectedSymbol> symbols) :
            base(new SymbolSearchFetcher<SelectedSymbol>(symbols), new SymbolPrecisionFetcher<SelectedSymbol>(symbols), x => x)
        {
        }
    }
}
