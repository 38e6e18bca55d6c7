/*
 * Builds intraday fetch pipelines as a ChainedBarrier whose first stage yields a symbol string per
 * input and whose second stage is an IntradayCombinedFetcher over the given range. Constructors
 * vary on two axes: SelectedSymbol inputs get a nested search-then-precision stage, while
 * SymbolData inputs get a MockReadyBarrier that reads the symbol directly; and the combined
 * fetcher receives either a MarketConnection or a TimeZoneInfo. The same symbols sequence, range
 * and minutes go to every stage, and the final selector is the identity.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm.Ui
{
    internal class IntradayFetcher : ChainedBarrier<SelectedSymbol, string, DateTime, DateTime>
    {
        /// <summary>
        /// The nested stage pairs SymbolSearchFetcher with SymbolPrecisionFetcher and takes each
        /// SelectedSymbol's Leaf.Symbol as the string handed on.
        /// </summary>
        public IntradayFetcher(
            AsyncServerConnection connection,
            MarketConnection marketConnection,
            IEnumerable<SelectedSymbol> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes)
            : base
            (
                new ChainedBarrier<SelectedSymbol, SelectedSymbol, SelectedSymbol, string>(
                    new SymbolSearchFetcher<SelectedSymbol>(symbols),
                    new SymbolPrecisionFetcher<SelectedSymbol>(symbols),
                    x => x.Leaf.Symbol),
                new IntradayCombinedFetcher(
                    connection,
                    marketConnection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes),
                x => x
            )
        {
        }

        /// <summary>
        /// No search or precision fetchers are created; the string for each entry is its Symbol
        /// field.
        /// </summary>
        public IntradayFetcher(
            AsyncServerConnection connection,
            MarketConnection marketConnection,
            IEnumerable<SymbolData> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes)
            : base
            (
                new MockReadyBarrier<SelectedSymbol, SymbolData, string>(symbols, x => x.Symbol),
                new IntradayCombinedFetcher(
                    connection,
                    marketConnection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes),
                x => x
            )
        {
        }

        /// <summary>
        /// Same stages as the first constructor, but the combined fetcher receives a TimeZoneInfo
        /// in place of a MarketConnection.
        /// </summary>
        public IntradayFetcher(
            AsyncServerConnection connection,
            IEnumerable<SelectedSymbol> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes,
            TimeZoneInfo info)
            : base
            (
                new ChainedBarrier<SelectedSymbol, SelectedSymbol, SelectedSymbol, string>(
                    new SymbolSearchFetcher<SelectedSymbol>(symbols),
                    new SymbolPrecisionFetcher<SelectedSymbol>(symbols),
                    x => x.Leaf.Symbol),
                new IntradayCombinedFetcher(
                    connection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes,
                    info),
                x => x
            )
        {
        }

        /// <summary>
        /// SymbolData counterpart of the TimeZoneInfo variant above, using the MockReadyBarrier
        /// stage.
        /// </summary>
        public IntradayFetcher(
            AsyncServerConnection connection,
            IEnumerable<SymbolData> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes,
            TimeZoneInfo info)
            : base
            (
                new MockReadyBarrier<SelectedSymbol, SymbolData, string>(symbols, x => x.Symbol),
                new IntradayCombinedFetcher(
                    connection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes,
                    info),
                x => x
            )
        {
        }
    }
}
