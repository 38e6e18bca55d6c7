/*
 * Intraday pipeline that hands SymbolData, not a plain symbol string, from its first stage to an
 * IntradayIsoAwareDatesFetcher covering the given range. SelectedSymbol constructors build a
 * nested SymbolSearchFetcher and SymbolPrecisionFetcher stage converted with AsSymbolData;
 * SymbolData constructors use a MockReadyBarrier with an identity mapping, so the input items pass
 * through unchanged. Each input kind has one overload without and one with a TimeZoneInfo, which
 * is forwarded only to the dates fetcher; none takes a MarketConnection.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm.Ui
{
    internal class IntradayIsoAwareFetcher : ChainedBarrier<SelectedSymbol, SymbolData, DateTime, DateTime>
    {
        /// <summary>
        /// Calls the dates fetcher's overload without a time zone; the same symbols sequence goes
        /// to all three fetchers.
        /// </summary>
        public IntradayIsoAwareFetcher(
            AsyncServerConnection connection,
            IEnumerable<SelectedSymbol> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes)
            : base
            (
                new ChainedBarrier<SelectedSymbol, SelectedSymbol, SelectedSymbol, SymbolData>(
                    new SymbolSearchFetcher<SelectedSymbol>(symbols),
                    new SymbolPrecisionFetcher<SelectedSymbol>(symbols),
                    x => x.AsSymbolData()),
                new IntradayIsoAwareDatesFetcher(
                    connection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes),
                x => x
            )
        {
        }

        /// <summary>
        /// Identical to the constructor above apart from forwarding timeZone to the dates fetcher.
        /// </summary>
        public IntradayIsoAwareFetcher(
            AsyncServerConnection connection,
            IEnumerable<SelectedSymbol> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes,
            TimeZoneInfo timeZone)
            : base
            (
                new ChainedBarrier<SelectedSymbol, SelectedSymbol, SelectedSymbol, SymbolData>(
                    new SymbolSearchFetcher<SelectedSymbol>(symbols),
                    new SymbolPrecisionFetcher<SelectedSymbol>(symbols),
                    x => x.AsSymbolData()),
                new IntradayIsoAwareDatesFetcher(
                    connection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes,
                    timeZone),
                x => x
            )
        {
        }

        /// <summary>
        /// x =&gt; x means each SymbolData is handed on as given, with no search or precision
        /// lookup.
        /// </summary>
        public IntradayIsoAwareFetcher(
            AsyncServerConnection connection,
            IEnumerable<SymbolData> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes)
            : base
            (
                new MockReadyBarrier<SelectedSymbol, SymbolData, SymbolData>(symbols, x => x),
                new IntradayIsoAwareDatesFetcher(
                    connection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes),
                x => x
            )
        {
        }

        /// <summary>
        /// As above, with timeZone forwarded to the dates fetcher.
        /// </summary>
        public IntradayIsoAwareFetcher(
            AsyncServerConnection connection,
            IEnumerable<SymbolData> symbols,
            DateTime startDateTime,
            DateTime stopDateTime,
            int minutes,
            TimeZoneInfo timeZone)
            : base
            (
                new MockReadyBarrier<SelectedSymbol, SymbolData, SymbolData>(symbols, x => x),
                new IntradayIsoAwareDatesFetcher(
                    connection,
                    symbols,
                    startDateTime,
                    stopDateTime,
                    minutes,
                    timeZone),
                x => x
            )
        {
        }
    }
}
