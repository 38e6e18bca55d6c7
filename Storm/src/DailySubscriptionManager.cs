/*
 * Builds history subscription managers for daily, weekly, monthly, quarterly and yearly HistoryBar
 * series. Each class only wires a DataHandlingFactory with the connection, a maker for plain chunk
 * sources, a maker for lead-lag chunk sources and the matching NoTodayFilters method, then hands
 * that factory and the logger to the HistorySubscriptionManager base. Another period needs its own
 * chunk source pair and a filter of the same shapes.
 */
using Ellevo.Connectivity.IpcClient;

namespace Storm
{
	class DailySubscriptionManager : HistorySubscriptionManager<HistoryBar>
	{
		/// <summary>
		/// The lambdas are not run here; DataHandlingFactory.MakeStorage calls the first when a
		/// symbol has no LeadLag options and the second otherwise.
		/// </summary>
		public DailySubscriptionManager(AsyncServerConnection conn, ILogger log) :
			base(new DataHandlingFactory(conn 
				                           ,c => new DailyChunkSource(c)
			                             ,(ll, c) => new DailyLeadLagChunkSource(ll, c)
				                           ,NoTodayFilters.DailyBarFilter), log)
		{
		}
	}

	class WeeklySubscriptionManager : HistorySubscriptionManager<HistoryBar>
	{
		/// <summary>
		/// Weekly bars pair with WeeklyBarFilter, which treats weeks as starting on Sunday.
		/// </summary>
		public WeeklySubscriptionManager(AsyncServerConnection conn, ILogger log) :
			base(new DataHandlingFactory(conn 
				                           , c => new WeeklyChunkSource(c)
				                           , (ll, c) => new WeeklyLeadLagChunkSource(ll, c)
				                           , NoTodayFilters.WeeklyBarFilter), log)
		{
		}
	}
	class MonthlySubscriptionManager : HistorySubscriptionManager<HistoryBar>
	{
		public MonthlySubscriptionManager(AsyncServerConnection conn, ILogger log) :
			base(new DataHandlingFactory(conn 
				                           , c => new MonthlyChunkSource(c)
				                           , (ll, c) => new MonthlyLeadLagChunkSource(ll, c)
														   , NoTodayFilters.MonthlyBarFilter), log)
		{
		}
	}

	class QuarterlySubscriptionManager : HistorySubscriptionManager<HistoryBar>
	{
		public QuarterlySubscriptionManager(AsyncServerConnection conn, ILogger log) :
			base(new DataHandlingFactory(conn 
				                           , c => new QuarterlyChunkSource(c)
				                           , (ll, c) => new QuarterlyLeadLagChunkSource(ll, c)
				                           , NoTodayFilters.QuarterlyBarFilter), log)
		{
		}
	}

	class YearlySubscriptionManager : HistorySubscriptionManager<HistoryBar>
	{
		public YearlySubscriptionManager(AsyncServerConnection conn, ILogger log) :
			base(new DataHandlingFactory(conn 
					                       , c => new YearlyChunkSource(c)
					                       , (ll, c) => new YearlyLeadLagChunkSource(ll, c)
				                           , NoTodayFilters.YearlyBarFilter), log)
		{
		}
	}
}
