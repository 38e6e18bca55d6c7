/*
 * Builds history chunks whose queries reach beyond the requested span so lead/lag values can be
 * computed. A positive lead/lag period widens the query one year back and a negative one widens it
 * a year forward, while the chunk data keeps the requested dates. Live chunks are LeadLagLiveChunk
 * instances, which drop bars before the chunk start once downloaded; the weekly, monthly,
 * quarterly and yearly sources query daily bars and wrap that chunk in a ChunkAggregationWrapper.
 * Chunk spans are whole-year blocks sized by the subclass, and the span reaching the current year
 * covers two blocks with no end date.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using System.Linq;

namespace Storm
{
    internal class LeadLagChunkSource : HistoryChunkSource<HistoryBar>
    {
        protected LeadLagType _leadLagType;
        /// <summary>
        /// Its sign picks the widening direction; zero queries exactly the requested span.
        /// </summary>
        protected int _leadLagInterval;
        
        public LeadLagChunkSource(LeadLagOptions leadLagOptions, AsyncServerConnection conn, int yearsTimeSpan, BarInterval interval) 
            : base(conn, yearsTimeSpan, interval) 
        {
            _leadLagType = leadLagOptions.Type;
            _leadLagInterval = leadLagOptions.Periods;
        }

        protected override IHistoryChunk<HistoryBar> MakeHistoryChunk(SymbolData symbol, DateTime fromDate, DateTime toDate)
        {
            // With period 2 the query starts one year before fromDate; the end moves a year later
            // only for a negative period, so at most one side is widened.
            Date leadLagFromDate = _leadLagInterval > 0 ? new Date(fromDate.AddYears(-1)) : new Date(fromDate);
            Date leadLagToDate = _leadLagInterval < 0 ? new Date(toDate.AddYears(1)) : new Date(toDate);
            
            // Working copy passed by ref below, so ModifyQueryForAggregation can change the
            // interval and the widened dates that the query then uses, while the field stays
            // unchanged.
            BarInterval interval = _interval;

            // We want to modify our query in order to get aggregations in the interval we wanted.
            Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> modifyDataForAggregation =
                ModifyQueryForAggregation(symbol, ref interval, ref leadLagFromDate, ref leadLagToDate);

            // Adds One more bar from the next cycle since we configured a leadLag of 1, but we want to 
            // cut off that bar before sending it to the Chunk.
            var query = symbol.MakeStaticQuery<HistoryBar>(_connection, leadLagFromDate, leadLagToDate, interval);

            // ChunkData gets the requested, unwidened dates and MakeLastNDatesQuery, while the
            // query above spans the widened range.
            var chunkData = new BaseChunkSource<HistoryBar>.ChunkData(fromDate, toDate, symbol, this.MakeLastNDatesQuery);
            return new HistoryChunk<HistoryBar>(query, 
                modifyDataForAggregation,
                chunkData,
                false);
        }

        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            // Live chunks have no end: only the start is widened, for a positive period, and the
            // query runs to FutureStopDate.
            Date leadLagFromDate = _leadLagInterval > 0 ? new Date(fromDate.AddYears(-1)) : new Date(fromDate);
            Date leadLagToDate = new Date(FutureStopDate);
            
            BarInterval interval = _interval;

            // We want to modify our query in order to get aggregations in the interval we wanted.
            Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> modifyDataForAggregation =
                ModifyQueryForAggregation(symbol, ref interval, ref leadLagFromDate, ref leadLagToDate);

            IAsyncQueryResult<HistoryBar> query = symbol.MakeStaticQuery<HistoryBar>(_connection, leadLagFromDate, leadLagToDate, interval);
            // With no end date and the unwidened start here, LeadLagLiveChunk drops bars before
            // its Begin date once the download completes.
            var chunkData = new BaseChunkSource<HistoryBar>.ChunkData(fromDate, null, symbol, this.MakeLastNDatesQuery);

            return new LeadLagLiveChunk(query,
                modifyDataForAggregation,
                chunkData);
        }

        public override Tuple<DateTime, DateTime?> GetChunkTimeSpan(DateTime? date)
        {
            // Blocks use the year count the subclass passes to the constructor.
            return GetChunkTimeSpanInternal(date, _yearsTimeSpan);
        }

        protected static Tuple<DateTime, DateTime?> GetChunkTimeSpanInternal(DateTime? date, int module)
        {
            var todayDate = DateTime.UtcNow.Date;
            // A null date means today in UTC; a year later than the current one is clamped to the
            // current year before its block is found.
            var queryDate = date ?? todayDate;
            var nowYear = todayDate.Year;
            var yearRange = GetYearsRange(Math.Min(nowYear, queryDate.Year), nowYear, module);
            var fromDate = new DateTime(yearRange.Item1, 1, 1);
            // The span starts on the first day of its begin year and ends on the last day of its
            // end year only when that year is before the current one, so the span reaching now
            // stays open.
            DateTime? toDate = null;
            if (yearRange.Item2 < nowYear)
            {
                toDate = new DateTime(yearRange.Item2, 12, 31);
            }
            return Tuple.Create(fromDate, toDate);
        }

        protected static Tuple<int, int> GetYearsRange(int year, int nowYear, int module)
        {
            // Example with module 10 and current year 25: year 23 lies in block 20-29, which holds
            // 25, so begin moves back to 10; year 13 lies in 10-19, whose next block 20-29 holds
            // 25, so end moves to 29; both give 10-29, while year 3 stays 0-9.
            var absRange = GetAbsoluteYearsRange(year, module);
            var beginYear = absRange.Item1;
            var endYear = absRange.Item2;
            // The block holding the current year is joined with the block before it.
            if (beginYear <= nowYear && endYear >= nowYear)
            {
                beginYear -= module;
            }
            else
            {
                // A block just before the current one extends to the current block's end, so
                // either year of the pair yields the same range.
                var nextRange = GetAbsoluteYearsRange(endYear + 1, module);
                if (nextRange.Item1 <= nowYear && nowYear <= nextRange.Item2)
                {
                    endYear = nextRange.Item2;
                }
            }
            return Tuple.Create(beginYear, endYear);
        }

        protected static Tuple<int, int> GetAbsoluteYearsRange(int year, int module)
        {
            // Aligns to multiples of module: year 23 with module 5 has diff 3, giving 20-24; a
            // module of 0 throws DivideByZeroException.
            var diff = year % module;
            var beginYear = year - diff;
            var endYear = year + module - 1 - diff;
            return Tuple.Create(beginYear, endYear);
        }

        /// <summary>
        /// Queries are built in the chunk methods above, so this hook and AddAggregation below
        /// throw NotSupportedException when called.
        /// </summary>
        protected override IAsyncQueryResult<HistoryBar> MakeQuery(SymbolData symbol, Date startDate, Date endDate)
        {
            throw new NotSupportedException();
        }

        protected override Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> AddAggregation(SymbolData symbol, ref Date fromDate, ref Date toDate)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Daily bars in one-year blocks, using the base live path with its widened start.
    /// </summary>
    internal class DailyLeadLagChunkSource : LeadLagChunkSource
    {
        public DailyLeadLagChunkSource(LeadLagOptions llOptions, AsyncServerConnection conn)
            : base(llOptions, conn, 1, BarInterval.Day)
        {
        }
    }

    /// <summary>
    /// Weekly bars in five-year blocks; its live chunk aggregates daily bars instead of using the
    /// base live path.
    /// </summary>
    internal class WeeklyLeadLagChunkSource : LeadLagChunkSource
    {
        public WeeklyLeadLagChunkSource(LeadLagOptions llOptions, AsyncServerConnection conn)
            : base(llOptions, conn, 5, BarInterval.Week)
        {
        }

        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            Date fromDateMv = new Date(fromDate);
            Date toDateMv = new Date(FutureStopDate);
            // The live query asks for daily bars from the unwidened fromDate to FutureStopDate.
            IAsyncQueryResult<HistoryBar> query = symbol.MakeStaticQuery<HistoryBar>(_connection, fromDateMv, toDateMv, BarInterval.Day);
            var chunkData = new BaseChunkSource<HistoryBar>.ChunkData(fromDate, null, symbol, this.MakeLastNDatesQuery);

            // Normalizer for the wrapper, mapping each date through weekly normalization with
            // Sunday as the day-of-week argument.
            Func<DateTime, DateTime> normalizer = (date) => {
                return DateTimeNormalizer.Normalize(AggregationType.Weekly, date, DayOfWeek.Sunday);
            };

            // Only the returned function is used: the query is already made, and the interval and
            // date copies are not read after this call.
            BarInterval interval = BarInterval.Week;
            Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> modifyQueryForAggregation =
                HistoryChunkSource<HistoryBar>.ModifyQueryForAggregation(symbol, ref interval, ref fromDateMv, ref toDateMv);

            ILiveChunk<HistoryBar> liveChunk = new LeadLagLiveChunk(query,
                 modifyQueryForAggregation,
                 chunkData);

            // The wrapper, not the inner chunk, is returned; it also gets the symbol's aggregation
            // methods and weekend-skipping setting.
            var wrapper = new ChunkAggregationWrapper(liveChunk, normalizer, symbol.AggregationMethods, symbol.SkipWeekendsWhenAggregating);
            
            return wrapper;
        }
    }

    /// <summary>
    /// Monthly bars in ten-year blocks, built like the weekly live chunk but with monthly interval
    /// and normalization.
    /// </summary>
    internal class MonthlyLeadLagChunkSource : LeadLagChunkSource
    {
        public MonthlyLeadLagChunkSource(LeadLagOptions llOptions, AsyncServerConnection conn)
            : base(llOptions, conn, 10, BarInterval.Month)
        {
        }

        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            Date fromDateMv = new Date(fromDate);
            Date toDateMv = new Date(FutureStopDate);
            IAsyncQueryResult<HistoryBar> query = symbol.MakeStaticQuery<HistoryBar>(_connection, fromDateMv, toDateMv, BarInterval.Day);
            var chunkData = new BaseChunkSource<HistoryBar>.ChunkData(fromDate, null, symbol, this.MakeLastNDatesQuery);

            // Monthly normalization, again with Sunday as the day-of-week argument.
            Func<DateTime, DateTime> normalizer = (date) => {
                return DateTimeNormalizer.Normalize(AggregationType.Monthly, date, DayOfWeek.Sunday);
            };

            BarInterval interval = BarInterval.Month;
            Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> modifyQueryForAggregation =
                HistoryChunkSource<HistoryBar>.ModifyQueryForAggregation(symbol, ref interval, ref fromDateMv, ref toDateMv);


            ILiveChunk<HistoryBar> liveChunk = new LeadLagLiveChunk(query,
                 modifyQueryForAggregation,
                 chunkData);

            var wrapper = new ChunkAggregationWrapper(liveChunk, normalizer, symbol.AggregationMethods, symbol.SkipWeekendsWhenAggregating);
            return wrapper;
        }
    }

    /// <summary>
    /// Quarterly bars in ten-year blocks, using the same live path as the monthly source.
    /// </summary>
    internal class QuarterlyLeadLagChunkSource : LeadLagChunkSource
    {
        public QuarterlyLeadLagChunkSource(LeadLagOptions llOptions, AsyncServerConnection conn)
            : base(llOptions, conn, 10, BarInterval.Quarter)
        {
        }

        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            Date fromDateMv = new Date(fromDate);
            Date toDateMv = new Date(FutureStopDate);
            IAsyncQueryResult<HistoryBar> query = symbol.MakeStaticQuery<HistoryBar>(_connection, fromDateMv, toDateMv, BarInterval.Day);
            var chunkData = new BaseChunkSource<HistoryBar>.ChunkData(fromDate, null, symbol, this.MakeLastNDatesQuery);

            // Quarterly normalization with Sunday as the day-of-week argument.
            Func<DateTime, DateTime> normalizer = (date) => {
                return DateTimeNormalizer.Normalize(AggregationType.Quarterly, date, DayOfWeek.Sunday);
            };

            BarInterval interval = BarInterval.Quarter;
            Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> modifyQueryForAggregation =
                HistoryChunkSource<HistoryBar>.ModifyQueryForAggregation(symbol, ref interval, ref fromDateMv, ref toDateMv);

            ILiveChunk<HistoryBar> liveChunk = new LeadLagLiveChunk(query,
                 modifyQueryForAggregation,
                 chunkData);

            var wrapper = new ChunkAggregationWrapper(liveChunk, normalizer, symbol.AggregationMethods, symbol.SkipWeekendsWhenAggregating);
            return wrapper;
        }
    }

    /// <summary>
    /// Yearly bars in ten-year blocks, using the same live path as the monthly source.
    /// </summary>
    internal class YearlyLeadLagChunkSource : LeadLagChunkSource
    {
        public YearlyLeadLagChunkSource(LeadLagOptions llOptions, AsyncServerConnection conn)
            : base(llOptions, conn, 10, BarInterval.Year)
        {
        }

        protected override IHistoryChunk<HistoryBar> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate)
        {
            Date fromDateMv = new Date(fromDate);
            Date toDateMv = new Date(FutureStopDate);
            IAsyncQueryResult<HistoryBar> query = symbol.MakeStaticQuery<HistoryBar>(_connection, fromDateMv, toDateMv, BarInterval.Day);
            var chunkData = new BaseChunkSource<HistoryBar>.ChunkData(fromDate, null, symbol, this.MakeLastNDatesQuery);

            // Yearly normalization with Sunday as the day-of-week argument.
            Func<DateTime, DateTime> normalizer = (date) => {
                return DateTimeNormalizer.Normalize(AggregationType.Yearly, date, DayOfWeek.Sunday);
            };
            
            BarInterval interval = BarInterval.Year;
            Func<System.Collections.Generic.IEnumerable<HistoryBar>, System.Collections.Generic.IEnumerable<HistoryBar>> modifyQueryForAggregation =
                HistoryChunkSource<HistoryBar>.ModifyQueryForAggregation(symbol, ref interval, ref fromDateMv, ref toDateMv);

            ILiveChunk<HistoryBar> liveChunk = new LeadLagLiveChunk(query,
                 modifyQueryForAggregation,
                 chunkData);

            var wrapper = new ChunkAggregationWrapper(liveChunk, normalizer, symbol.AggregationMethods, symbol.SkipWeekendsWhenAggregating);
            return wrapper;
        }
    }
}
