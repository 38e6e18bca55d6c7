/*
 * Splits a symbol's bar history into calendar-year chunks and builds the query that fills each
 * one. MakeChunk asks GetChunkTimeSpan for the block that holds a date. An open-ended block, the
 * current year or later, goes to the subclass's live chunk. A closed block goes through
 * MakeHistoryChunk, where AddAggregation may shift the dates and supply a converter before
 * MakeQuery fetches the bars. MakeLastNDatesQuery is passed into each ChunkData and looks up trade
 * dates a given number of days back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.LiveCollectionQueryCaching;

namespace Storm
{
    public abstract class HistoryChunkSource<T> : BaseChunkSource<T>
        where T : struct, IStandardDailyBar
    {
        protected readonly AsyncServerConnection _connection;
        protected readonly BarInterval _interval;
        /// <summary>
        /// Number of years grouped into one closed chunk; a value of 1 or less gives single-year
        /// chunks.
        /// </summary>
        protected readonly int _yearsTimeSpan;

        public HistoryChunkSource(AsyncServerConnection conn, int yearsTimeSpan, BarInterval interval)
        {
            _connection = conn;
            _interval = interval;
            _yearsTimeSpan = yearsTimeSpan;
        }

        #region implemented abstract members of BaseChunkSource
        /// <summary>
        /// A null date resolves to the current UTC time inside GetChunkTimeSpan, so it always
        /// yields the live chunk.
        /// </summary>
        public override IHistoryChunk<T> MakeChunk(SymbolData symbol, DateTime? date)
        {
            Tuple<DateTime, DateTime?> timeSpan = GetChunkTimeSpan(date);
            if (timeSpan.Item2 == null)
            {
                return MakeLiveHistoryChunk(symbol, timeSpan.Item1);
            }
            return MakeHistoryChunk(symbol, timeSpan.Item1, timeSpan.Item2.Value);
        }
        #endregion
        protected abstract IAsyncQueryResult<T> MakeQuery(SymbolData symbol, Date startDate, Date endDate);
        protected abstract Func<IEnumerable<T>, IEnumerable<T>> AddAggregation(SymbolData symbol, ref Date fromDate, ref Date toDate);
        /// <summary>
        /// For Weekly, Monthly, Quarterly and Yearly it builds an AggregationMethod from the
        /// symbol's settings, rewrites the ref interval to Daily and returns a converter that rolls
        /// daily bars up into the target period; any other interval gets Functions.Identity.
        /// </summary>
        protected static Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> ModifyQueryForAggregation(SymbolData symbol, ref BarInterval interval, ref Date from, ref Date to)
        {
            // Only Weekly widens the range: the end date moves forward by 7, and the caller's own
            // to changes as well because it is passed by ref.
            if (interval == BarInterval.Weekly) to += 7;
            // A symbol with no aggregation settings falls back to Min2Max3 for high/low, and every
            // other setting keeps its default value.
            var aggregationMethods = symbol.AggregationMethods ?? new AggregationMethods {HighLowMethod = HighLowAggregationMethod.Min2Max3};
            switch (interval)
            {
                case BarInterval.Weekly:
                case BarInterval.Monthly:
                case BarInterval.Quarterly:
                case BarInterval.Yearly:
                    {
                        // A null WeekStartDay casts from 0, which is DayOfWeek.Sunday. A
                        // CloseMethod of Trade picks traded prices; any other value picks Average.
                        var method = new AggregationMethod(Convert(interval),
                                                           aggregationMethods.HighLowMethod,
                                                           symbol.SkipWeekendsWhenAggregating,
                                                           (DayOfWeek)symbol.WeekStartDay.GetValueOrDefault(),
                                                           aggregationMethods.CloseMethod == CloseAggregationMethod.Trade
                                                           ? AggregatedPriceSelection.Trade
                                                           : AggregatedPriceSelection.Average);
                        interval = BarInterval.Daily;
                        return bars => AggregatedTimeSeries.AggregateFutureBars(bars, method, true);
                    }
            }
            return Functions.Identity;
        }

        /// <summary>
        /// Only reached from the aggregated cases above; any other interval throws
        /// ArgumentException.
        /// </summary>
        private static AggregationType Convert(BarInterval interval)
        {
            switch (interval)
            {
                case BarInterval.Weekly:
                    return AggregationType.Weekly;
                case BarInterval.Monthly:
                    return AggregationType.Monthly;
                case BarInterval.Quarterly:
                    return AggregationType.Quarterly;
                case BarInterval.Yearly:
                    return AggregationType.Yearly;
                default:
                    throw new ArgumentException("BarInterval is not aggregated interval");
            }
        }

        /// <summary>
        /// Closed chunks are built without the aggregated-data fix by default; WeeklyChunkSource
        /// overrides this to pass true.
        /// </summary>
        protected virtual IHistoryChunk<T> MakeHistoryChunk(SymbolData symbol, DateTime fromDate, DateTime toDate)
        {
            return AggregationFixedHistoryChunk(symbol, fromDate, toDate, false);
        }

        protected IHistoryChunk<T> AggregationFixedHistoryChunk(SymbolData symbol, DateTime fromDate, DateTime toDate, bool fixAggregatedData)
        {
            var from = new Date(fromDate);
            var to = new Date(toDate);
            // This must run before MakeQuery because it can move from and to by ref, while
            // ChunkData below keeps the caller's original fromDate and toDate.
            var dataConverter = AddAggregation(symbol, ref from, ref to);

            var query = MakeQuery(symbol,  from, to);
            var data = new ChunkData(fromDate, toDate, symbol, MakeLastNDatesQuery);
            return MakeHistoryChunkFromQuery(query, dataConverter, data, fixAggregatedData);
        }

        protected virtual IHistoryChunk<T> MakeHistoryChunkFromQuery(IAsyncQueryResult<T> query, Func<IEnumerable<T>, IEnumerable<T>> dataConverter, IChunkData<T> data, bool fixAggregatedData)
        {
            return new HistoryChunk<T>(query, dataConverter, data, fixAggregatedData);
        }
        protected virtual IHistoryChunk<T> MakeLiveHistoryChunkFromQuery(ILiveCollectionQueryResult<T> query, IChunkData<T> data, bool fixAggregatedData)
        {
            return new HistoryLiveChunk<T>(query, data, fixAggregatedData);
        }

        protected abstract IHistoryChunk<T> MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate);

        /// <summary>
        /// Example with _yearsTimeSpan 5 and a past year of 13: remainder 3 gives start 10 and end
        /// 14, so the chunk runs from Jan 1 of 10 to Dec 31 of 14.
        /// </summary>
        public override Tuple<DateTime, DateTime?> GetChunkTimeSpan(DateTime? date)
        {
            var now = DateTime.UtcNow;
            var currentDate = date ?? now;
            // Any date in the current UTC year or later maps to one live chunk that starts on Jan
            // 1 of this year and has a null end.
            if (currentDate.Year >= now.Year)
            {
                return new Tuple<DateTime, DateTime?>(new DateTime(now.Year, 1, 1), null);
            }
            int start;
            int end;
            if (_yearsTimeSpan <= 1)
            {
                start = end = currentDate.Year;
            }
            else
            {
                var remainder = currentDate.Year % _yearsTimeSpan;
                start = currentDate.Year - remainder;
                end = currentDate.Year + _yearsTimeSpan - remainder - 1;
                // The end is clamped to last year so a closed block never overlaps the live chunk;
                // for example, a block reaching two years ahead is cut back to the previous year.
                if (end >= now.Year)
                {
                    end = now.Year - 1;
                }
            }
            return Tuple.Create(new DateTime(start, 1, 1), (DateTime?)new DateTime(end, 12, 31));
        }

        /// <summary>
        /// Without a calendar, this filters the daily table by symbol, by DaysBack equal to days
        /// and, when set, by lead/lag. With a calendar, it sends a script query string built from
        /// the same conditions.
        /// </summary>
        public override AsyncQueryResult<T> MakeLastNDatesQuery(SymbolData symbol, int days)
        {
            if (string.IsNullOrEmpty(symbol.Calendar))
            {
                var dailyQuery = _connection.GetDaily().Async.Where(row => row.PriceSymbol == symbol.Symbol && row.DaysBack == days);
                if (symbol.LeadLag != null)
                {
                    dailyQuery = dailyQuery.Where(row =>
                                                  row.LeadLagPeriodType == (int)symbol.LeadLag.Type &&
                                                  row.LeadLagPeriods == symbol.LeadLag.Periods);
                }
                // Only TradeDate is filled in, so every other field of T keeps its default.
                return dailyQuery.Select(row => new T { TradeDate = row.TradeDateTimeUtc });
            }
            var conditions = new List<string> { ScriptRequestHelper.GetPriceSymbolConditionString(symbol) };
            if (symbol.LeadLag != null)
            {
                conditions.Add(ScriptRequestHelper.LeadLagSubconditionString(symbol.LeadLag));
            }
            var query = ScriptRequestHelper.MakeCalendarQueryString(ScriptRequestHelper.GetDailyRequest, ScriptRequestHelper.TradeDateFieldSelectorString, conditions, symbol.Calendar);
            return
                _connection.MarketScriptQuery().Async.Where(query)
                           .Select(row => new T { TradeDate = row.TradeDateTimeUtc });
        }
    }
}
