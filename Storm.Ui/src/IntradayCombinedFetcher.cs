/*
 * Builds a chained barrier whose first stage pairs each symbol string with a time zone and whose
 * second stage is an IntradayDatesFetcher for the given range and minute step, joined by an
 * identity converter. Zones come either from an IntradayTimeZoneFetcher over a market connection
 * or from one fixed TimeZoneInfo wrapped in an already-Ready MockReadyBarrier. The remaining
 * overloads only map SymbolData or SelectedSymbol inputs to symbol strings.
 */
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Storm.Ui
{
	public class IntradayCombinedFetcher:ChainedBarrier<string, Tuple<string, TimeZoneInfo>, DateTime, DateTime>
    {
        /// <summary>
        /// The dates fetcher already yields DateTime, so x =&gt; x passes its values through
        /// unchanged.
        /// </summary>
        public IntradayCombinedFetcher(AsyncServerConnection connection, MarketConnection marketConnection, IEnumerable<string> source, DateTime startDateTime, DateTime stopDateTime, int minutes) :
    base(new IntradayTimeZoneFetcher(source, marketConnection), new IntradayDatesFetcher(connection, startDateTime, stopDateTime, minutes),
        x => x)
        {
        }


        /// <summary>
        /// Every symbol is paired with the same info, so this first stage makes no lookup and is
        /// Ready at once.
        /// </summary>
        private IntradayCombinedFetcher(AsyncServerConnection connection, IEnumerable<string> source, DateTime startDateTime, DateTime stopDateTime, int minutes, TimeZoneInfo info) :
base(new MockReadyBarrier<string, string, Tuple<string, TimeZoneInfo>>(source, x => Tuple.Create(x, info)), new IntradayDatesFetcher(connection, startDateTime, stopDateTime, minutes),
    x => x)
        {
        }


        public IntradayCombinedFetcher(AsyncServerConnection connection, MarketConnection marketConnection, IEnumerable<SymbolData> symbols, DateTime startDateTime, DateTime stopDateTime, int minutes) :
            this(connection, marketConnection, symbols.Select(s => s.Symbol), startDateTime, stopDateTime, minutes)
        {
        }

        /// <summary>
        /// SelectedSymbol inputs are reduced through their Leaf to the symbol string before
        /// delegating.
        /// </summary>
        public IntradayCombinedFetcher(AsyncServerConnection connection, MarketConnection marketConnection, IEnumerable<SelectedSymbol> symbols, DateTime startDateTime, DateTime stopDateTime, int minutes) :
    this(connection, marketConnection, symbols.Select(s => s.Leaf.Symbol), startDateTime, stopDateTime, minutes)
        {
        }


        public IntradayCombinedFetcher(AsyncServerConnection connection, IEnumerable<SymbolData> symbols, DateTime startDateTime, DateTime stopDateTime, int minutes, TimeZoneInfo info) :
    this(connection, symbols.Select(s => s.Symbol), startDateTime, stopDateTime, minutes, info)
        {
        }

        public IntradayCombinedFetcher(AsyncServerConnection connection, IEnumerable<SelectedSymbol> symbols, DateTime startDateTime, DateTime stopDateTime, int minutes, TimeZoneInfo info) :
    this(connection, symbols.Select(s => s.Leaf.Symbol), startDateTime, stopDateTime, minutes, info)
        {
        }



    }

}
