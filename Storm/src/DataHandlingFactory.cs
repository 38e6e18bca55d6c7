/*
 * Supplies storages with a per-symbol chunk source, combined date sets and a filter telling
 * whether a bar date falls in the current period. The factory passes one filter to every storage
 * and combined date set it creates, and exposes it through TodayBarDateFilter, so all of them
 * judge the current period alike. Each NoTodayFilters method returns false for a null date and
 * compares against the local DateTime.Today.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm
{
	public class DataHandlingFactory : IDataHandlingFactory<HistoryBar>
	{
		private AsyncServerConnection _connection;
		private Func<AsyncServerConnection, IChunkSource<HistoryBar>> _plainMaker;
		private Func<LeadLagOptions, AsyncServerConnection, IChunkSource<HistoryBar>> _leadLagMaker;
		private Func<DateTime?, bool> _noTodayFilter;

		public DataHandlingFactory(AsyncServerConnection conn,
		                           Func<AsyncServerConnection, IChunkSource<HistoryBar>> plainMaker,
		                           Func<LeadLagOptions, AsyncServerConnection, IChunkSource<HistoryBar>> leadLagMaker,
		                           Func<DateTime?, bool> noTodayFilter)
		{
			_connection = conn;
			_plainMaker = plainMaker;
			_leadLagMaker = leadLagMaker;
			_noTodayFilter = noTodayFilter;
		}

		public DateTimeFieldHandling DateTimeFieldHandling
		{
			get { return Storm.DateTimeFieldHandling.Date; }
		}

		public HistoryStorage<HistoryBar> MakeStorage(SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log)
		{
			IChunkSource<HistoryBar> chunkSource;
			// Symbols with LeadLag options get a lead-lag source built from them; all others get
			// the plain one, and a maker is called on each call.
			if (symbol.LeadLag == null)
			{
				chunkSource = _plainMaker(_connection);
			}
			else
			{
				chunkSource = _leadLagMaker(symbol.LeadLag, _connection);
			}

			return new HistoryStorage<HistoryBar>(chunkSource, _noTodayFilter, symbol, missingDataOptions, log);
		}

		public CombinedDates<HistoryBar> MakeCombinedDates(IEnumerable<HistoryStorage<HistoryBar>> storages)
		{
			return new CombinedDates<HistoryBar>(storages, _noTodayFilter);
		}


		public Func<DateTime?, bool> TodayBarDateFilter
		{
			get { return _noTodayFilter; }
		}
	}

	public static class NoTodayFilters
	{

		public static bool DailyBarFilter(DateTime? date)
		{
			if (date.HasValue)
			{
				return date.Value.Date == DateTime.Today;
			}
			return false;
		}

		public static bool WeeklyBarFilter(DateTime? date)
		{
			//Ugly code
			if (date.HasValue)
			{
				// Subtracting the DayOfWeek number moves a date back to its Sunday, since Sunday
				// is 0; a Wednesday goes back 3 days. Equal Sundays mean the same
				// Sunday-to-Saturday week, even across a year end.
				return DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek)
						==  date.Value.Date.AddDays(-(int)date.Value.DayOfWeek);
			}
			return false;
		}

		public static bool MonthlyBarFilter(DateTime? date)
		{
			if (date.HasValue)
			{
				return date.Value.Date.Month == DateTime.Today.Month && date.Value.Date.Year == DateTime.Today.Year;
			}
			return false;
		}

		public static bool QuarterlyBarFilter(DateTime? date)
		{
			if (date.HasValue)
			{
				// (Month - 1) / 3 numbers quarters 0 to 3: May gives 4 / 3 = 1 and June 5 / 3 = 1,
				// the same quarter when years match.
				return ((date.Value.Month - 1) / 3) == ((DateTime.Today.Month - 1) / 3) && date.Value.Year == DateTime.Today.Year;
			}
			return false;
		}

		public static bool YearlyBarFilter(DateTime? date)
		{
			if (date.HasValue)
			{
				return date.Value.Date.Year == DateTime.Today.Year;
			}
			return false;
		}
	}
}
