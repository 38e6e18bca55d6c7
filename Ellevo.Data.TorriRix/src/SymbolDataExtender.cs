/*
 * Builds LINQ filters, symbol formulas and row projections for requesting daily and tick bar data
 * for a symbol. Each option type (ISO parameters, rollover, lead/lag, settle-for-close, query
 * version, dates) becomes an expression predicate over KnownFields. Each has overloads for
 * IAsyncQuery and, except the dates filter, ILiveCollectionQuery, and these return the query
 * unchanged when the option is absent. MakeStaticQuery either chains these filters onto a daily
 * archive query or, for a symbol with a calendar, builds a calendar script query string instead,
 * then projects the rows into bars. GetSymbolWithConversionFormula wraps a symbol in unit and
 * currency conversion calls, and Selector builds a hand-made projection expression tree onto
 * IStandardDailyBar setters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Text;
using Ellevo.Data.TorriRix.Extensions;


namespace Ellevo.Data.TorriRix
{
	public static partial class SymbolDataExtender
	{
		/// <summary>
		/// Every predicate requires NormalizeMethod "1". Fixed ISO types add one AggregateType code
		/// each, while Ondemand bounds UsageHour inclusively by From and To. Any other IsoType
		/// value throws a plain Exception, and a null argument throws through ThrowIfNull.
		/// </summary>
		public static Expression<Func<KnownFields, bool>> IsoAwareQueryCondition( this ISOParams isoParams )
		{
			ExceptionHelpers.ThrowIfNull( isoParams, nameof( isoParams ) );
			switch( isoParams.IsoType )
			{
				case ISOType.Triple:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "0";
				case ISOType.Quad:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "1";
				case ISOType.Quintuple:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "2";
				case ISOType.Crude:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "4";
				case ISOType.Mogas87:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "5";
				case ISOType.Mogas92:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "6";
				case ISOType.Mogas95:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "7";
				case ISOType.Diesel50:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "8";
				case ISOType.Jet54:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "9";
				case ISOType.LPG:
					return row => row.NormalizeMethod == "1" && row.AggregateType == "10";
				case ISOType.Ondemand:
					// The lambda captures isoParams itself, so From and To are read when the
					// expression is evaluated or translated, not when it is built.
					return row => row.NormalizeMethod == "1" && row.UsageHour >= isoParams.From && row.UsageHour <= isoParams.To;
				default:
					throw new Exception( "Invalid period" );
			}
		}

		/// <summary>
		/// A null isoParams adds no filter, whereas calling IsoAwareQueryCondition directly with
		/// null throws.
		/// </summary>
		public static IAsyncQuery<KnownFields> WhereIsoParams( this IAsyncQuery<KnownFields> query, ISOParams isoParams )
		{
			if( isoParams == null )
			{
				return query;
			}

			return query.Where( IsoAwareQueryCondition( isoParams ) );
		}

		public static ILiveCollectionQuery<KnownFields> WhereIsoParams( this ILiveCollectionQuery<KnownFields> query, ISOParams isoParams )
		{
			if( isoParams == null )
			{
				return query;
			}

			return query.Where( IsoAwareQueryCondition( isoParams ) );
		}

		/// <summary>
		/// Days takes precedence. When it has a value, rows must match RollDays; otherwise they
		/// must match RollSeries against RolloverSymbol, with no check on that symbol here.
		/// </summary>
		public static Expression<Func<KnownFields, bool>> RolloverSubcondition( this RolloverOptions rollover )
		{
			ExceptionHelpers.ThrowIfNull( rollover, nameof( rollover ) );
			if( rollover.Days.HasValue )
			{
				return row => row.RollDays == rollover.Days.Value;
			}
			else
			{
				return row => row.RollSeries == rollover.RolloverSymbol;
			}
		}

		/// <summary>
		/// The filter is skipped when rollover is null or IsValid returns false, so
		/// RolloverSubcondition only receives options that pass IsValid on this path.
		/// </summary>
		public static IAsyncQuery<KnownFields> WhereRollover( this IAsyncQuery<KnownFields> query, RolloverOptions rollover )
		{
			if( rollover == null || !rollover.IsValid() )
			{
				return query;
			}

			return query.Where( RolloverSubcondition( rollover ) );
		}

		public static ILiveCollectionQuery<KnownFields> WhereRollover( this ILiveCollectionQuery<KnownFields> query, RolloverOptions rollover )
		{
			if( rollover == null || !rollover.IsValid() )
			{
				return query;
			}

			return query.Where( RolloverSubcondition( rollover ) );
		}

		/// <summary>
		/// Type and Periods are copied into locals before the lambda is built, so the predicate
		/// captures those values rather than the options object. Type is cast to int to compare
		/// with LeadLagPeriodType.
		/// </summary>
		public static Expression<Func<KnownFields, bool>> LeadLagSubcondition( this LeadLagOptions leadLag )
		{
			ExceptionHelpers.ThrowIfNull( leadLag, nameof( leadLag ) );
			var type = (int)leadLag.Type;
			var periods = leadLag.Periods;
			return row => row.LeadLagPeriodType == type && row.LeadLagPeriods == periods;
		}

		/// <summary>
		/// A null leadLag leaves the query unfiltered.
		/// </summary>
		public static IAsyncQuery<KnownFields> WhereLeadLag( this IAsyncQuery<KnownFields> query, LeadLagOptions leadLag )
		{
			if( leadLag == null )
			{
				return query;
			}

			return query.Where( LeadLagSubcondition( leadLag ) );
		}

		public static ILiveCollectionQuery<KnownFields> WhereLeadLag( this ILiveCollectionQuery<KnownFields> query, LeadLagOptions leadLag )
		{
			if( leadLag == null )
			{
				return query;
			}

			return query.Where( LeadLagSubcondition( leadLag ) );
		}

		/// <summary>
		/// Only an explicit true adds the filter. GetValueOrDefault turns null into false, so null
		/// and false both return the query as it is.
		/// </summary>
		public static IAsyncQuery<KnownFields> WhereSettleForClose( this IAsyncQuery<KnownFields> query, bool? settleForClose )
		{
			if( !settleForClose.GetValueOrDefault() )
			{
				return query;
			}

			return query.Where( f => f.DontIncludeCurrentDay == 1 );
		}

		public static ILiveCollectionQuery<KnownFields> WhereSettleForClose( this ILiveCollectionQuery<KnownFields> query, bool? settleForClose )
		{
			if( !settleForClose.GetValueOrDefault() )
			{
				return query;
			}

			return query.Where( f => f.DontIncludeCurrentDay == 1 );
		}

		/// <summary>
		/// Unlike the other filters, this one is always applied; there is no value that skips it.
		/// </summary>
		public static IAsyncQuery<KnownFields> WhereQueryVersion( this IAsyncQuery<KnownFields> query, int queryVersion )
		{
			return query.Where( f => f.QueryVersion == queryVersion );
		}

		public static ILiveCollectionQuery<KnownFields> WhereQueryVersion( this ILiveCollectionQuery<KnownFields> query, int queryVersion )
		{
			return query.Where( f => f.QueryVersion == queryVersion );
		}

		/// <summary>
		/// datesCondition is not checked for null, and the expression from its GetExpression is
		/// applied as is.
		/// </summary>
		public static IAsyncQuery<KnownFields> WhereDatesCondition( this IAsyncQuery<KnownFields> query, QueryDatesCondition datesCondition )
		{
			return query.Where( datesCondition.GetExpression() );
		}

		/// <summary>
		/// This is the base precision for field formulas. Tick bars use it directly, and every
		/// other interval uses one step lower.
		/// </summary>
		private static readonly PriceCode _precision = PriceCode.Precision_17;

		public static string GetFieldName( this SymbolData symbol, string field, BarInterval interval )
		{
			var precisin = _precision;
			if( interval != BarInterval.Tick )
			{
				// Decrementing the enum moves to the value one below in its underlying integer,
				// not to a named lower precision chosen by lookup.
				precisin--;
			}

			return ConversionsHelper.GetFormula( symbol.Conversions, symbol.Symbol, field, precisin );
		}

		/// <summary>
		/// The path is chosen by whether symbol.Calendar is null or empty. Both paths project rows
		/// with the same FutureFieldsSelector for the given interval.
		/// </summary>
		public static IAsyncQueryResult<BarType> MakeStaticQuery<BarType>( this SymbolData symbol, AsyncServerConnection connection, Date startDate, Date stopDate, BarInterval interval )
			where BarType : IFutureDailyBar, new()
		{
			if( string.IsNullOrEmpty( symbol.Calendar ) )
			{
				// Without a calendar, the subscription symbol carries any conversion formula. Rows
				// must match it, the interval and the exact start and stop dates, and then the
				// lead/lag, ISO and rollover filters are added only when those options are set.
				var subscriptionSymbol = symbol.GetSymbolWithConversionFormula();
				var archiveQuery = QueryGenerators.GetDaily( connection );
				var scriptChartQuery = archiveQuery.Async.GetCachedWithPredicate();
				var scriptRequest = scriptChartQuery
					.Where( row =>
						row.PriceSymbol == subscriptionSymbol &&
						row.DailyBarInterval == interval &&
						row.ChartStartDate == startDate &&
						row.ChartStopDate == stopDate )
					.WhereLeadLag( symbol.LeadLag )
					.WhereIsoParams( symbol.IsoParams )
					.WhereRollover( symbol.Rollover );

				return scriptRequest.Select( FutureFieldsSelector<BarType>( symbol, interval ) );
			}
			else
			{
				// With a calendar, the helper builds the conditions list, dates included, and
				// turns it into a query string with the calendar name. That string becomes the
				// condition of a market script query rather than a typed predicate.
				var conditions = ScriptRequestHelper.MakeConditionsList( symbol, interval, new QueryDatesCondition( startDate, stopDate ) );
				var expr = ScriptRequestHelper.MakeCalendarQueryString
				(
					ScriptRequestHelper.GetDailyRequest,
					ScriptRequestHelper.FutureFields,
					conditions,
					symbol.Calendar
				);

				var archiveQuery = QueryGenerators.MarketScriptQuery( connection );
				var scriptChartQuery = archiveQuery.Async.GetCachedWithCondition();

				var scriptRequest = scriptChartQuery.Where( expr ).OverrideSendFields( "" );
				return scriptRequest.Select( FutureFieldsSelector<BarType>( symbol, interval ) );
			}
		}

		/// <summary>
		/// This delegates to the string overload, so a SymbolData and a SymbolEntity converted by
		/// ToSymbolData yield the same subscription symbol.
		/// </summary>
		public static string GetSymbolWithConversionFormula( this SymbolData symbolData )
		{
			return GetSymbolWithConversionFormula( symbolData.Symbol, symbolData.Conversions );
		}

		public static string GetSubscriptionSymbol( this SymbolEntity symbolEntity )
		{
			return GetSymbolWithConversionFormula( symbolEntity.ToSymbolData() );
		}

		/// <summary>
		/// Example: symbol ABC, not a formula, with Unit t, Currency EUR and an integer Precision
		/// of 4. The symbol is enquoted as q, then becomes uc(q, t), then cc(uc(q, t), EUR), and
		/// finally =cc(uc(q, t), EUR);[#4]. With neither Unit nor Currency set, the symbol is
		/// returned untouched.
		/// </summary>
		public static string GetSymbolWithConversionFormula( string symbol, Conversions conversions )
		{
			var isFormula = FormulaEntity.IsFormula( symbol );
			var hasUnitConversion = !string.IsNullOrEmpty( conversions.Unit );
			var hasCurrencyConversion = !string.IsNullOrEmpty( conversions.Currency );
			var result = symbol;
			if( hasUnitConversion || hasCurrencyConversion )
			{
				// A formula symbol loses its first character before wrapping, and the "=" prefix
				// is added back after both conversions. A plain symbol is enquoted instead.
				if( isFormula )
				{
					result = result.Substring( 1 ); //remove formula char
				}
				else
				{
					result = result.Enquote();
				}
			}

			if( hasUnitConversion )
			{
				// The unit conversion is applied first, so the currency call always wraps it,
				// never the reverse.
				result = GetUnitConversionFormula( result, conversions );
			}

			if( hasCurrencyConversion )
			{
				result = GetCurrencyConversionFormula( result, conversions );
			}

			if( hasUnitConversion || hasCurrencyConversion )
			{
				// The Precision enum is written as its integer value inside the [#n] suffix.
				result = $"={result};[#{(int)conversions.Precision}]";
			}

			return result;
		}

		/// <summary>
		/// CurrencySource is appended as an optional third argument only when it is non-empty.
		/// </summary>
		private static string GetCurrencyConversionFormula( string symbol, Conversions conversions )
		{
			if( !string.IsNullOrEmpty( conversions.CurrencySource ) )
			{
				return "cc(" + symbol + ", " + conversions.Currency + ", " + conversions.CurrencySource + ")";
			}
			else
			{
				return "cc(" + symbol + ", " + conversions.Currency + ")";
			}
		}

		/// <summary>
		/// The factor is formatted with InvariantCulture so the decimal separator stays "." under
		/// any thread culture. For example, 1.5 gives uc(q, t, 1.5) rather than 1,5, which would
		/// also look like an extra argument.
		/// </summary>
		private static string GetUnitConversionFormula( string symbol, Conversions conversions )
		{
			if( conversions.UnitConversionFactor.HasValue )
			{
				return "uc(" + symbol + ", " + conversions.Unit + ", " + conversions.UnitConversionFactor.Value.ToString( CultureInfo.InvariantCulture ) + ")";
			}
			else
			{
				return "uc(" + symbol + ", " + conversions.Unit + ")";
			}
		}

		/// <summary>
		/// This builds the equivalent of row =&gt; new BarType { ClearValues = true, TradeDate =
		/// row.TradeDateTimeUtc, Open = row.Open, ..., Weight = row.Weight } by hand.
		/// Expression.Field needs each KnownFields member to be a field; if one became a property,
		/// building the tree would throw ArgumentException at run time.
		/// </summary>
		public static Expression<Func<KnownFields, BarType>> Selector<BarType>( SymbolData symbol, BarInterval interval ) where BarType : IStandardDailyBar, new()
		{
			//First of all create row context.
			//The type is: KnownFields.
			//It is a class, genererated by API that has methods for accessing data in response of request.
			//Parameter name is "row".
			var row = Expression.Parameter( typeof( KnownFields ), "row" );

			//Additionally, create a new instance of IStandardDailyBar data class.
			//We will initialize it and return from the lambda
			return Expression.Lambda<Func<KnownFields, BarType>>
			(
				Expression.MemberInit
				(
					//we will create new instance of BarType: this is "new BarType" initialization part of expression
					Expression.New( typeof( BarType ) ),
					new MemberBinding[]
					{
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.ClearValues ) ), Expression.Constant( true ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.TradeDate ) ), Expression.Field( row, nameof( KnownFields.TradeDateTimeUtc ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Open ) ), Expression.Field( row, nameof( KnownFields.Open ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.High ) ), Expression.Field( row, nameof( KnownFields.High ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Low ) ), Expression.Field( row, nameof( KnownFields.Low ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Close ) ), Expression.Field( row, nameof( KnownFields.Close ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Volume ) ), Expression.Field( row, nameof( KnownFields.Volume ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.OpenInterest ) ), Expression.Field( row, nameof( KnownFields.OpenInterest ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Weight ) ), Expression.Field( row, nameof( KnownFields.Weight ) ) )
					}

				),
				row
			);
		}

		/// <summary>
		/// Produces the same projection as the overload above, for callers with no symbol or
		/// interval at hand.
		/// </summary>
		public static Expression<Func<KnownFields, BarType>> Selector<BarType>() where BarType : IStandardDailyBar, new()
		{
			//First of all create row context.
			//The type is: KnownFields.
			//It is a class, genererated by API that has methods for accessing data in response of request.
			//Parameter name is "row".
			var row = Expression.Parameter( typeof( KnownFields ), "row" );

			//Additionally, create a new instance of IStandardDailyBar data class.
			//We will initialize it and return from the lambda
			return Expression.Lambda<Func<KnownFields, BarType>>
			(
				Expression.MemberInit
				(
					//we will create new instance of BarType: this is "new BarType" initialization part of expression
					Expression.New( typeof( BarType ) ),
					new MemberBinding[]
					{
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.ClearValues ) ), Expression.Constant( true ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.TradeDate ) ), Expression.Field( row, nameof( KnownFields.TradeDateTimeUtc ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Open ) ), Expression.Field( row, nameof( KnownFields.Open ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.High ) ), Expression.Field( row, nameof( KnownFields.High ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Low ) ), Expression.Field( row, nameof( KnownFields.Low ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Close ) ), Expression.Field( row, nameof( KnownFields.Close ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Volume ) ), Expression.Field( row, nameof( KnownFields.Volume ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.OpenInterest ) ), Expression.Field( row, nameof( KnownFields.OpenInterest ) ) ),
							Expression.Bind(typeof( IStandardDailyBar ).GetSetter( nameof( IStandardDailyBar.Weight ) ), Expression.Field( row, nameof( KnownFields.Weight ) ) )
					}

				),
				row
			);
		}
	}
}
