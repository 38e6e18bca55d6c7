/*
 * Wraps live collection queries so that ordering them yields the cached query type, and builds
 * daily-bar live queries for a symbol. The wrapper holds one of three query forms and forwards
 * Where, OverrideSendFields and ordering to whichever form is set, wrapping the result again.
 * MakeLiveQuery takes one of two paths. When the symbol has no calendar, it builds a typed
 * predicate query against the daily advise request. Otherwise it builds a calendar script from
 * strings. Both paths order rows by trade time and project them through Selector into the
 * requested bar type.
 */
namespace Storm.LiveCollectionQueryCaching
{
	using Ellevo.Connectivity.IpcClient;
	using System;
	using System.Linq;
	using System.Linq.Expressions;

	public class CachedLiveCollectionQuery2<T> where T:new()
	{
		LiveCollectionQuery<T> _original;
		/// <summary>
		/// These are nullable because the two query forms are value types; null marks a form that
		/// is not in use.
		/// </summary>
		LiveCollectionQueryWithCustomCondition<T>? _withCondition;
		LiveCollectionQueryWithPredicateCondition<T>? _withPredicate;

		public CachedLiveCollectionQuery2(LiveCollectionQuery<T> original)
		{
			_original = original;
		}

		public CachedLiveCollectionQuery2(LiveCollectionQueryWithCustomCondition<T> withCondition)
		{
			_withCondition = withCondition;
		}

		public CachedLiveCollectionQuery2(LiveCollectionQueryWithPredicateCondition<T> withPredicate)
		{
			_withPredicate = withPredicate;
		}

		public CachedLiveCollectionQuery2<T> OverrideSendFields(string fieldsOverride = "")
		{
			// The custom-condition form takes precedence, then the predicate form; when neither is
			// set, the plain query is used.
			if (_withCondition != null)
				return new CachedLiveCollectionQuery2<T>(_withCondition.Value.OverrideSendFields(fieldsOverride));
			if (_withPredicate != null)
				return new CachedLiveCollectionQuery2<T>(_withPredicate.Value.OverrideSendFields(fieldsOverride));
			return new CachedLiveCollectionQuery2<T>(_original.OverrideSendFields(fieldsOverride));
		}

		/// <summary>
		/// Each call returns a new wrapper and leaves this one unchanged.
		/// </summary>
		public CachedLiveCollectionQuery2<T> Where(String predicate)
		{
			if (_withCondition != null)
				return new CachedLiveCollectionQuery2<T>(_withCondition.Value.Where(predicate));
			if (_withPredicate != null)
				return new CachedLiveCollectionQuery2<T>(_withPredicate.Value.Where(predicate));
			return new CachedLiveCollectionQuery2<T>(_original.Where(predicate));
		}

		/// <summary>
		/// Ordering leaves this wrapper and returns CachedLiveCollectionQuery, the type that
		/// AdviseCache.Get accepts.
		/// </summary>
		public CachedLiveCollectionQuery<T, K> OrderBy<K>(Expression<Func<T, K>> key)
		{
			if (_withCondition != null)
				return new CachedLiveCollectionQuery<T, K>(_withCondition.Value.OrderBy(key));
			if (_withPredicate != null)
				return new CachedLiveCollectionQuery<T, K>(_withPredicate.Value.OrderBy(key));
			return new CachedLiveCollectionQuery<T, K>(_original.OrderBy(key));
		}

		public CachedLiveCollectionQuery<T, K> OrderByDescending<K>(Expression<Func<T, K>> key)
		{
			if (_withCondition != null)
				return new CachedLiveCollectionQuery<T, K>(_withCondition.Value.OrderByDescending(key));
			if (_withPredicate != null)
				return new CachedLiveCollectionQuery<T, K>(_withPredicate.Value.OrderByDescending(key));
			return new CachedLiveCollectionQuery<T, K>(_original.OrderByDescending(key));
		}
	}
	public static class LiveCollectionQueryUtils
	{
		/// <summary>
		/// Wraps the daily advise request as an unfiltered wrapper.
		/// </summary>
		public static CachedLiveCollectionQuery2<KnownFields> AdviseDailyCached(
			this AsyncServerConnection connection)
		{
			return new CachedLiveCollectionQuery2<KnownFields>(
				QueryGenerators.RequestAsync<KnownFields>(connection, KnownRequests.AdviseDaily));
		}

		/// <summary>
		/// Casts both dates to DateTime to form a fixed date-window condition.
		/// </summary>
		public static ILiveCollectionQueryResult<BarType> MakeLiveQuery<BarType>(
			this Ellevo.Data.SymbolData symbol,
			AsyncServerConnection connection,
			QuadeRex.Date startDate,
			QuadeRex.Date stopDate,
			BarInterval interval)
			where BarType : Ellevo.Data.IFutureDailyBar, new()
		{
			var dates = new Ellevo.Data.TorriRix.QueryDatesCondition((DateTime)startDate, (DateTime)stopDate);
			return MakeLiveQuery<BarType>(symbol, connection, dates, interval);
		}

		/// <summary>
		/// Leaves the end date null and asks for the given number of periods back instead.
		/// </summary>
		public static ILiveCollectionQueryResult<BarType> MakeLiveQuery<BarType>(
			this Ellevo.Data.SymbolData symbol,
			AsyncServerConnection connection,
			int periodsBack,
			BarInterval interval)
			where BarType : Ellevo.Data.IFutureDailyBar, new()
		{
			var dates = new Ellevo.Data.TorriRix.QueryDatesCondition(default(QuadeRex.Date?), periodsBack);
			return MakeLiveQuery<BarType>(symbol, connection, dates, interval);
		}

		/// <summary>
		/// Shared by both public overloads once their dates are expressed as a QueryDatesCondition.
		/// </summary>
		static ILiveCollectionQueryResult<BarType> MakeLiveQuery<BarType>(
			Ellevo.Data.SymbolData symbol,
			AsyncServerConnection connection,
			Ellevo.Data.TorriRix.QueryDatesCondition datesCondition,
			BarInterval interval)
			where BarType : Ellevo.Data.IFutureDailyBar, new()
		{
			if (string.IsNullOrEmpty(symbol.Calendar))
			{
				// Without a calendar, the query is built from typed predicates. It first matches
				// the symbol, including its conversion formula, and the bar interval, then narrows
				// step by step.
				LiveCollectionQueryWithPredicateCondition<KnownFields> knownFieldsQuery = QueryGenerators.AdviseDaily(connection)
					.Where(row =>
						row.PriceSymbol ==
							Ellevo.Data.TorriRix.SymbolDataExtender.GetSymbolWithConversionFormula(symbol)
						&& row.DailyBarInterval == interval);

				knownFieldsQuery = knownFieldsQuery.Where(datesCondition.GetExpression());

				// ISO parameters and rollover add conditions only when present, and rollover must
				// also report itself valid.
				if (symbol.IsoParams != null)
					knownFieldsQuery = knownFieldsQuery.Where(Ellevo.Data.TorriRix.SymbolDataExtender.IsoAwareQueryCondition(symbol.IsoParams));

				if (symbol.Rollover != null && symbol.Rollover.IsValid())
					knownFieldsQuery = knownFieldsQuery.Where(Ellevo.Data.TorriRix.SymbolDataExtender.RolloverSubcondition(symbol.Rollover));

				if (symbol.SettleForClose == true)
				{
					// Reached only when SettleForClose is true, so settleForClose is always 1 and
					// rows are kept where DontIncludeCurrentDay equals 1.
					int settleForClose = symbol.SettleForClose.Value ? 1 : 0;
					knownFieldsQuery = knownFieldsQuery.Where(r => r.DontIncludeCurrentDay == settleForClose);
				}

				// Rows are ordered by TradeDateTimeUtc before being projected into bars.
				return new CachedLiveCollectionQuery2<KnownFields>(knownFieldsQuery)
					.OrderBy(row => row.TradeDateTimeUtc)
					.Select(Selector<BarType>(symbol, interval));
			}
			else
			{
				// With a calendar, the symbol, interval and date filters become condition strings
				// that are wrapped into one calendar query string for the market script
				// subscription.
				var conditions = Ellevo.Data.TorriRix.ScriptRequestHelper.MakeConditionsList(
								symbol,
								Ellevo.Data.TorriRix.ScriptRequestHelper.IntervalConditionString(interval),
								datesCondition.GetConditionString());

				// Same settle-for-close rule as the predicate path, passed as a string condition.
				if (symbol.SettleForClose == true)
					conditions.Add(Ellevo.Data.TorriRix.ScriptRequestHelper.SettleForCloseConditionString(symbol.SettleForClose.Value));

				var query = Ellevo.Data.TorriRix.ScriptRequestHelper.MakeCalendarQueryString(
					Ellevo.Data.TorriRix.ScriptRequestHelper.AdviseDailyRequest,
					Ellevo.Data.TorriRix.ScriptRequestHelper.FutureFieldsSelectorString,
					conditions,
					symbol.Calendar);

				var script = new CachedLiveCollectionQuery2<KnownFields>(
					QueryGenerators.MarketScriptCollectionSubscription(connection)
						.Where(query));

				return script.OrderBy(row => row.TradeDateTimeUtc)
						.Select(Selector<BarType>(symbol, interval));
			}

		}

		/// <summary>
		/// Builds row =&gt; new BarType { ClearValues = true, TradeDate = row.TradeDateTimeUtc,
		/// Open = row.Open, ..., ExpirationDate = row.ExpirationDate } as an expression tree.
		/// Bindings run in the order listed, so ClearValues is set before any price field. Setters
		/// are found by name on IStandardDailyBar and IFutureDailyBar, and fields by name on
		/// KnownFields. Renaming any of them makes GetMethod or GetField return null, and building
		/// the expression then throws when Selector runs.
		/// </summary>
		public static Expression<Func<KnownFields, BarType>> Selector<BarType>(
			Ellevo.Data.SymbolData symbol, BarInterval interval)
			where BarType : Ellevo.Data.IFutureDailyBar, new()
		{
			var param = Expression.Parameter(typeof(KnownFields), "row");
			return Expression.Lambda<Func<KnownFields, BarType>>(
				Expression.MemberInit(
					Expression.New(typeof(BarType)),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_ClearValues"),
						Expression.Constant(true)),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_TradeDate"),
						Expression.Field(param, typeof(KnownFields).GetField("TradeDateTimeUtc"))),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_Open"),
						Expression.Field(param, typeof(KnownFields).GetField("Open"))),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_High"),
						Expression.Field(param, typeof(KnownFields).GetField("High"))),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_Low"),
						Expression.Field(param, typeof(KnownFields).GetField("Low"))),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_Close"),
						Expression.Field(param, typeof(KnownFields).GetField("Close"))),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_Volume"),
						Expression.Field(param, typeof(KnownFields).GetField("Volume"))),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_OpenInterest"),
						Expression.Field(param, typeof(KnownFields).GetField("OpenInterest"))),
					Expression.Bind(
						typeof(Ellevo.Data.IStandardDailyBar).GetMethod("set_Weight"),
						Expression.Field(param, typeof(KnownFields).GetField("Weight"))),
					Expression.Bind(
						typeof(Ellevo.Data.IFutureDailyBar).GetMethod("set_DisplayDate"),
						Expression.Field(param, typeof(KnownFields).GetField("DisplayDate"))),
					Expression.Bind(
						typeof(Ellevo.Data.IFutureDailyBar).GetMethod("set_ExpirationDate"),
						Expression.Field(param, typeof(KnownFields).GetField("ExpirationDate")))
					)
				, param);
		}
	}
}
