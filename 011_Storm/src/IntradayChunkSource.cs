using System;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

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
			DateTime lastBuffTime = DateTime.UtcNow.Date;
			DateTime fromDate = (date ?? lastBuffTime).Date;
			if (fromDate > lastBuffTime)
			{
				fromDate = lastBuffTime;
			}

			DateTime from, to, lastChunk;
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


		public override AsyncQueryResult<IntradayHistoryBar> MakeLastNDatesQuery(SymbolData symbol, int days)
		{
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
