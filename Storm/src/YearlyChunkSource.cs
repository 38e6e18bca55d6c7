/*
 * Serves yearly bars in five-year chunks, always querying daily bars from the server. Closed
 * chunks are rolled up into years by the converter from ModifyQueryForAggregation. The live chunk
 * covers the current year from Jan 1 and wraps a daily live chunk in ChunkAggregationWrapper,
 * keyed by the year start from DateTimeNormalizer.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.LiveCollectionQueryCaching;

namespace Storm
{
    public class YearlyChunkSource : HistoryChunkSource<HistoryBar>
    {
        public YearlyChunkSource(AsyncServerConnection conn)
            : base(conn, 5, BarInterval.Yearly)
        { }

        protected override Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> AddAggregation(SymbolData symbol, ref Date from, ref Date to)
        {
            // Passed as a local copy because a readonly field cannot be passed by ref here.
            var iv = _interval;
            return ModifyQueryForAggregation(symbol, ref iv, ref from, ref to);
        }
        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            var from = new Date(fromDate);
            var live = symbol.MakeLiveQuery<HistoryBar>(_connection, from, (Date)FutureStopDate, BarInterval.Daily);
            var data = new ChunkData(fromDate, null, symbol, MakeLastNDatesQuery);
            // Maps each date to its year start; the week-start argument is fixed at Sunday.
            Func<DateTime, DateTime> timegenerator = date => DateTimeNormalizer.Normalize(AggregationType.Yearly, date, DayOfWeek.Sunday);
            return new ChunkAggregationWrapper((ILiveChunk<HistoryBar>)MakeLiveHistoryChunkFromQuery(live, data, false), timegenerator, symbol.AggregationMethods, symbol.SkipWeekendsWhenAggregating);
        }

        protected override IAsyncQueryResult<HistoryBar> MakeQuery(SymbolData symbol, Date startDate, Date endDate)
        {
            return symbol.MakeStaticQuery<HistoryBar>(_connection, startDate, endDate, BarInterval.Daily);
        }
    }
}
