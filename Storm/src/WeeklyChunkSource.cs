/*
 * Serves weekly bars in two-year chunks built from daily queries, and the only source that sets
 * the aggregated-data fix on both closed and live chunks. For closed chunks,
 * ModifyQueryForAggregation pushes the end date forward by 7 and returns a weekly roll-up. For the
 * live chunk, bars are grouped by weeks that begin on the symbol's own WeekStartDay, which
 * defaults to Sunday when null.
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
    public class WeeklyChunkSource : HistoryChunkSource<HistoryBar>
    {
        public WeeklyChunkSource(AsyncServerConnection conn)
            : base(conn, 2, BarInterval.Weekly)
        { }

        protected override Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> AddAggregation(SymbolData symbol, ref Date from, ref Date to)
        {
            var iv = _interval;
            return ModifyQueryForAggregation(symbol, ref iv, ref from, ref to);
        }

        #region overrides of HistoryChunkSource
        protected override IHistoryChunk<HistoryBar> MakeHistoryChunk(SymbolData symbol, DateTime fromDate, DateTime toDate)
        {
            // Passes true where the base passes false, so closed weekly chunks get the
            // aggregated-data fix.
            return AggregationFixedHistoryChunk(symbol, fromDate, toDate, true);
        }
        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            var from = new Date(fromDate);
            var live = symbol.MakeLiveQuery<HistoryBar>(_connection, from, (Date)FutureStopDate, BarInterval.Daily);
            var data = new ChunkData(fromDate, null, symbol, MakeLastNDatesQuery);
            // Weeks start on the symbol's WeekStartDay; a null value casts from 0, which is
            // Sunday, matching the default in ModifyQueryForAggregation.
            Func<DateTime, DateTime> timegenerator = date => DateTimeNormalizer.Normalize(AggregationType.Weekly, date, (DayOfWeek)symbol.WeekStartDay.GetValueOrDefault());
            // The live chunk is also built with fixAggregatedData true, and the cast assumes the
            // built chunk is an ILiveChunk.
            return new ChunkAggregationWrapper((ILiveChunk<HistoryBar>)MakeLiveHistoryChunkFromQuery(live, data, true), timegenerator, symbol.AggregationMethods, symbol.SkipWeekendsWhenAggregating);
        }
        protected override IAsyncQueryResult<HistoryBar> MakeQuery(SymbolData symbol, Date startDate, Date endDate)
        {
            return symbol.MakeStaticQuery<HistoryBar>(_connection, startDate, endDate, BarInterval.Daily);
        }
        #endregion

    }
}
