/*
 * Serves a symbol's daily bars in one-year chunks, querying the server at the daily interval with
 * no aggregation step. AddAggregation goes through the shared ModifyQueryForAggregation, which for
 * Daily leaves the dates unchanged and returns Functions.Identity. The live chunk for the current
 * year runs from its first day up to FutureStopDate.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.LiveCollectionQueryCaching;

namespace Storm
{
    public class DailyChunkSource : HistoryChunkSource<HistoryBar>
    {
        public DailyChunkSource(AsyncServerConnection conn)
            : base(conn, 1, BarInterval.Daily)
        { }

        protected override Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> AddAggregation(SymbolData symbol, ref Date from, ref Date to)
        {
            // A readonly field cannot be passed by ref outside a constructor, so a local copy is
            // handed over instead.
            var iv = _interval;
            return ModifyQueryForAggregation(symbol, ref iv, ref from, ref to);
        }
        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            var from = new Date(fromDate);
            var live = symbol.MakeLiveQuery<HistoryBar>(_connection, from, (Date)FutureStopDate, _interval);
            var data = new ChunkData(fromDate, null, symbol, MakeLastNDatesQuery);
            return MakeLiveHistoryChunkFromQuery(live, data, false);
        }
        protected override IAsyncQueryResult<HistoryBar> MakeQuery(SymbolData symbol, Date startDate, Date endDate)
        {
            return symbol.MakeStaticQuery<HistoryBar>(_connection, startDate, endDate, _interval);
        }
    }
}
