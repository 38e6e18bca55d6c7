/*
 * Splits a symbol's bar history into chunks covering whole calendar years, and builds a query for
 * each chunk. A requested date maps to a year range; the current year gets a live chunk, and
 * earlier years get static chunks. Week, two-week, month and quarter intervals are fetched as
 * daily bars, and a converter is passed along to aggregate them on the client. Subclasses supply
 * the live chunk and may replace how chunks are built from their queries.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Thunder.DataSource.Logging;
using QuadeRex;
using Ellevo.Data.TorriRix;
using Ellevo.Connectivity.IpcClient;
using System.Linq;

namespace Storm
{
	public abstract class HistoryChunkSource : BaseChunkSource
	{
		protected readonly AsyncServerConnection _connection;
		protected readonly BarInterval _interval;
		protected readonly int _yearsTimeSpan;
		
		/// <param name="yearsTimeSpan">Chunk time span in years.</param>
		/// <param name="interval">Historical chunks bar interval.</param>
		public HistoryChunkSource(AsyncServerConnection conn, int yearsTimeSpan, BarInterval interval)
		{
			_connection = conn;
			_interval = interval;
			_yearsTimeSpan = yearsTimeSpan;
		}
		
		/// <summary>
		/// A null end from GetChunkTimeSpan marks the current-year range, which is served by a live
		/// chunk rather than a fixed query.
		/// </summary>
		public override IHistoryChunk MakeChunk(SymbolData symbol, DateTime? date)
		{
			var chunkTimes = GetChunkTimeSpan(date);
			if (chunkTimes.Item2 == null)
				return MakeLiveHistoryChunk(symbol, chunkTimes.Item1);
			else
				return MakeHistoryChunk(symbol, chunkTimes.Item1, chunkTimes.Item2.Value);
		}

		protected abstract IHistoryChunk MakeLiveHistoryChunk(SymbolData symbol, DateTime fromDate);

		/// <summary>
		/// Rewrites interval, from and to by reference so the caller queries the server with the
		/// adjusted values, and returns the function that turns the fetched bars into the requested
		/// interval.
		/// </summary>
		protected Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> ModifyQueryForAggregation(SymbolData symbol, ref BarInterval interval, ref Date from, ref Date to)
		{
			// HACK: in order to display last incomplete bar (in case of weekly data), query should get some more days, because the most recent 
			// day can be actually a week day of the previous week
			if (interval == BarInterval.Week)
				to = to + 7;
			// Symbols without their own aggregation settings default to the SlowestFirst high/low
			// method.
			var ag = symbol.AggregationMethods ?? new AggregationMethods { HighLowMethod = HighLowAggregationMethod.SlowestFirst };

			switch (interval)
			{
				case BarInterval.Week:
				case BarInterval.TwoWeeks:
				case BarInterval.Month:
				case BarInterval.Quarter:
					var aggregationMethod = new AggregationMethod(
						Convert(interval),
						ag.HighLowMethod,
						symbol.SkipWeekendsWhenAggregating,
						(DayOfWeek)(symbol.WeekStartDay ?? 0),
						ag.CloseMethod == CloseAggregationMethod.LastTradingDay ? AggregatedPriceSelection.Close : AggregatedPriceSelection.Open
						);
					// The server is asked for daily bars, and the returned closure aggregates them
					// into the original interval.
					interval = BarInterval.Day;
					return bars => AggregatedTimeSeries.Aggregate(bars, aggregationMethod);
				default:
					// Other intervals are queried as they are, so the converter passes bars
					// through unchanged.
					return Functions.Identity;
			}
		}

		private static AggregationType Convert(BarInterval interval)
		{
			switch (interval)
			{
				case BarInterval.Week:
					return AggregationType.Week;
				case BarInterval.TwoWeeks:
					return AggregationType.TwoWeeks;
				case BarInterval.Month:
					return AggregationType.Month;
				case BarInterval.Quarter:
					return AggregationType.Quarter;
				default:
					throw new ArgumentException("BarInterval is not aggregated interval");
			}
		}

		protected virtual IHistoryChunk MakeHistoryChunk(SymbolData symbol, DateTime fromDate, DateTime toDate)
				  => AggregationFixedHistoryChunk(symbol, fromDate, toDate, fixAggregatedData: false);

		protected IHistoryChunk AggregationFixedHistoryChunk(SymbolData symbol, DateTime fromDate, DateTime toDate, bool fixAggregatedData)
		{
			var from = new Date(fromDate);
			var to = new Date(toDate);
			// A local copy is used because ModifyQueryForAggregation may overwrite it, and the
			// configured _interval must stay the same for later chunks.
			var interval = this._interval;

			var converter = ModifyQueryForAggregation(symbol, ref interval, ref from, ref to);

			var query = symbol.MakeStaticQuery<HistoryBar>(_connection, from, to, interval);
			// The chunk keeps the unwidened fromDate and toDate, not the dates adjusted for the
			// query.
			var chunkData = new ChunkData(fromDate, toDate, symbol, MakeLastNDatesQuery);
			return MakeHistoryChunkFromQuery(query, converter, chunkData, fixAggregatedData);
		}

		protected virtual IHistoryChunk MakeHistoryChunkFromQuery(AsyncQueryResult<HistoryBar> query, Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> dataConverter, IChunkData data, bool fixAggregatedData)
		{
			return new HistoryChunk(query, dataConverter, data, fixAggregatedData);
		}

		protected virtual IHistoryChunk MakeLiveHistoryChunkFromQuery(LiveCollectionQueryResult<KnownFields, DateTime?, HistoryBar> query, IChunkData data, bool fixAggregatedData)
		{
			return new HistoryLiveChunk(query, data, fixAggregatedData);
		}
		
		public override Tuple<DateTime, DateTime?> GetChunkTimeSpan(DateTime? date)
		{
			var now = DateTime.UtcNow;
			var dt = date ?? now;
			// Any date in the current year or later, and a null date, maps to a live chunk that
			// starts on January 1 of the current year.
			if (dt.Year >= now.Year)
			{
				// live chunk
				return new Tuple<DateTime, DateTime?>(new DateTime(now.Year, 1, 1), null);
			}
			else
			{
				int year1;
				int year2;
				if (_yearsTimeSpan <= 1)
				{
					year1 = year2 = dt.Year;
				}
				else
				{
					// align to years Timespan
					var residual = dt.Year%_yearsTimeSpan;
					year1 = dt.Year - residual;
					year2 = dt.Year + _yearsTimeSpan - residual - 1;
					// The end is capped at the year before the current one, because the current
					// year belongs to the live chunk.
					if (year2 >= now.Year)
						year2 = now.Year - 1;
				}
				return Tuple.Create(new DateTime(year1, 1, 1), new DateTime?(new DateTime(year2, 12, 31)));
			}
		}

		public override AsyncQueryResult<HistoryBar> MakeLastNDatesQuery(SymbolData symbol, int days)
		{
			// Filters on the configured _interval itself, not on the daily interval that
			// aggregation switches to.
			var query = QueryGenerators.GetDaily(_connection).Async
				.Where(row => row.PriceSymbol == symbol.Symbol && row.DailyBarInterval == _interval && row.DaysBack == days);
			if (symbol.LeadLag != null)
			{
				query = query.Where(row => row.LeadLagPeriodType == (int)symbol.LeadLag.Type && row.LeadLagPeriods == symbol.LeadLag.Periods);
			}
			// The projection is built by hand: only TradeDate is filled, taken from the
			// TradeDateTimeUtc field, and every other HistoryBar member keeps its default.
			var p = Expression.Parameter(typeof(KnownFields), "row");
			return query.Select(Expression.Lambda<Func<KnownFields, HistoryBar>>(
			        Expression.MemberInit(
                        Expression.New(typeof (HistoryBar)),
                        Expression.Bind(typeof(HistoryBar).GetMethod("set_TradeDate", new[]{typeof(DateTime?)}),
                            Expression.Field(p, typeof(KnownFields).GetField("TradeDateTimeUtc"))
                            )), p));
		}
	}
}
