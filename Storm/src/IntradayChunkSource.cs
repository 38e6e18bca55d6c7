/*
 * Builds intraday bar chunks for one symbol and compression, each covering a week or a month.
 * GetChunkTimeSpan turns a requested date into chunk bounds, and MakeChunk uses them to choose a
 * live subscription, for the chunk holding the current UTC day or when no date is given, or a
 * bounded query for a past chunk. MakeLastNDatesQuery is handed to ChunkData as a delegate.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Functional;

namespace Storm
{
	class IntradayChunkSource : BaseChunkSource<IntradayHistoryBar>
	{
		private AsyncServerConnection _connection;
		private int _compression;

		public IntradayChunkSource(AsyncServerConnection connection, int compression)
		{
			_connection = connection;
			_compression = compression;
		}

		public override Tuple<DateTime, DateTime?> GetChunkTimeSpan(DateTime? date)
		{
			// Midnight of the current UTC day; requested dates after it are clamped back to it.
			DateTime lastBuffTime = DateTime.UtcNow.Date;
			DateTime fromDate = (date ?? lastBuffTime).Date;
			if (fromDate > lastBuffTime)
			{
				fromDate = lastBuffTime;
			}

			DateTime from, to, lastChunk;
			// A compression of 30 or less uses Sunday-based weeks, larger ones calendar months; to
			// is one second before the next chunk, so a Sunday start ends the next Saturday at
			// 23:59:59.
			if (_compression <= 30)
			{
				//weekly chunks
				var week = fromDate.AddDays(-(int) fromDate.DayOfWeek);
				lastChunk = lastBuffTime.AddDays(-(int)lastBuffTime.DayOfWeek);
				from = week;
				to = from.AddDays(7).AddSeconds(-1);
			}
			else
			{
				//monthly chunks
				var month = new DateTime(fromDate.Year, fromDate.Month, 1);
				lastChunk = new DateTime(lastBuffTime.Year, lastBuffTime.Month, 1);
				from = month;
				to = from.AddMonths(1).AddSeconds(-1);
			}
			var toDate = from;
			DateTime? retTo;

			// The end is null when this chunk contains today or no date was asked for, which makes
			// MakeChunk subscribe to live data instead of querying a closed range.
			if (from != lastChunk && date.HasValue && fromDate <= lastBuffTime)
			//has NOT reached the last chunk and wants a specific date
			{
				retTo = to;
			}
			else
			{
				retTo = null;
			}
			return Tuple.Create(toDate, retTo);
		}


		public override IHistoryChunk<IntradayHistoryBar> MakeChunk(SymbolData symbol, DateTime? date)
		{
			var timeSpan = GetChunkTimeSpan(date);
			var data = new ChunkData(timeSpan.Item1, timeSpan.Item2, symbol, MakeLastNDatesQuery);
			var from = new Date(timeSpan.Item1);
			if (timeSpan.Item2 == null)
			{
				var live = _connection.AdviseIntraday()
					.Where(row => row.PriceSymbol == symbol.Symbol && row.IntradayBarInterval == _compression
								  && row.ChartStartDate == from && row.QueryVersion == 3)
					.OrderBy(row => row.TradeDateTimeUtc)
					.Select(row => new IntradayHistoryBar { TradeDate = row.TradeDateTimeUtc, Open = row.Open, High = row.High, Low = row.Low, Close = row.Close, Volume = row.Volume, OpenInterest = row.OpenInterest });
				return new IntradayLiveChunk<IntradayHistoryBar>(live, data);
			}

			var to = new Date(timeSpan.Item2.Value);
			var query = _connection.GetIntraday().Async
				.Where(row => row.PriceSymbol == symbol.Symbol && row.IntradayBarInterval == _compression
							  && row.ChartStartDate == from && row.ChartStopDate == to && row.QueryVersion == 3)
				.Select(row => new IntradayHistoryBar { TradeDate = row.TradeDateTimeUtc, Open = row.Open, High = row.High, Low = row.Low, Close = row.Close, Volume = row.Volume, OpenInterest = row.OpenInterest });
			return new IntradayChunk<IntradayHistoryBar>(query, Functions.Identity, data);
		}

		public override AsyncQueryResult<IntradayHistoryBar> MakeLastNDatesQuery(SymbolData symbol, int days)
		{
			// Asks the daily query at second interval for this symbol and the given days back,
			// keeping only each row's trade time.
			var res =
				QueryGenerators.GetDaily(_connection).Async
				.Where(
					row => row.DailyBarInterval == BarInterval.eSecond 
								   && row.PriceSymbol == symbol.Symbol && row.DaysBack == days)
				.Select(row => new IntradayHistoryBar() { TradeDate = row.TradeDateTimeUtc });

			return res;
		}
	}
}
