/*
 * Switches the GvIpc and Avalanche connections to a new server set, environment or impersonated
 * login. After each switch it drops the symbol tree, UDF, news and general caches, then reloads
 * user permissions. Time series requests are routed by aggregation type to builders that share one
 * timed cache keyed by symbol key and aggregation; weekly-and-longer and seasonal series are
 * layered on lower-level series fetched back through the same paths. Local-symbol and Data Hub
 * edits run as queries on the Avalanche connection, and both tree roots wrap the main symbol tree
 * root under a shared tree lock. Option chains are cached per root or underlier and handed out
 * through views.
 */
using static Ellevo.Data.TorriRix.SynchronizedResultTransformHelpers;
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.AvalancheClient;
using TimeSeries = Ellevo.Data.TimeSeries;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data.CurveBuilderLink;
using Newtonsoft.Json;
using System.IO.Compression;
using QuadeRex.Authentication;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Facilitates access to the MarketBase server via GvIpc.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Like the <see cref="LegacyMarketConnection"/>, this class provides programmatic access
	/// to market data managed by the platform. The functionality is the same, but, in addition
	/// to <see cref="LegacyMarketConnection"/>, currently can establish connection to the TorriRix
	/// via the GvIpc interface.
	/// </para>
	/// </remarks>
	public partial class GvIpcMarketConnection : MarketConnection,
		IDisposable,
		WrappableMarketConnection,
		// facets
		TimeSeriesFacet,
		SymbolTreeFacet, SymbolSearchFacet,
		LocalSymbolsFacet,
		DataHubSymbolsFacet,
		CredentialsFacet,
		CredentialsProviderFacet,
		ChangePasswordFacet,
		AuthTokenProviderFacet,
		IdentityProviderFacet,
		SymbolTreeServiceFacet,
		UnitFacet,
		OptionChainModelFacet,
		ProductIdFacet,
		UserDefinedSymbolsFacet,
		LiveExchangeRateSourceListFacet,
		CurveFacet,
		ServerConnectionFacet,
		StatusFacet,
		QuoteFacet,
		DynamicQuoteFacet,
		NewsFacet,
		PriceFormatFacet,
		OptionAnalyticsFacet,
		OptionChainAnalyticsFacet,
		SymbolChainFacet,
		RootSymbolsFacet,
		AlertsFacet,
		TimeZonesFacet,
		PermissionedComponentsFacet,
		ExchangesFacet,
		DataProvidersFacet,
		BroadcastMessageFacet,
		QuoteChainFacet,
		VolumeAtPriceFacet,
		UploadPriceFacet,
		ChatFacet,
		HolidaysFacet,
		FieldSetFacet,
		HistoryPreviewFacet,
		LiveTableFacet,
		SymbolPropertiesFacet,
		CalendarsFacet,
		DataHubChainFacet,
		DataHubMetadataFacet,
		ExchangesAndDataProvidersFacet,
		ConnectionInfoFacet,
		CurveBuilderFavoritesFacet,
		NativeFrequencyFacet,
		AvalancheListener,
		IBroadcastMessageListener,
		AsyncServerConnectionListener,
		MessageOfTheDayListener,
		IServerUnreachabilityListener,
		ICredentialsExpirationListener
	{
		/// <summary>
		/// Reconnect with a different impersonated login
		/// </summary>
		public void SetImpersonatedLogin(string impersonatedlogin, string envId)
		{
			// Order matters: the login is recorded, both connections are pointed at the new
			// environment and login, the derived caches are dropped, and permissions are reloaded
			// last. A null envId is passed through unchanged, which is what
			// SetNewConnectionInformation does when the environment is the default one.
			ImpersonatedAs = impersonatedlogin;
			AvalancheConnection.SetEnvironment(envId);
			AvalancheConnection.SetImpersonatedLogin(impersonatedlogin);
			Connection.SetImpersonatedLogin(impersonatedlogin, envId);
			InvalidateSymboltree();
			InvalidateUdfCache();
			InvalidateNewsSources();
			PurgeCaches();
			InitUserPermissions();
		}

		#region Data Hub

		/// <summary>
		/// Dispatches on whether the server set and the impersonated login are null, and whether
		/// the environment is the default. Patterns are tried top to bottom, so each guarded case
		/// must stay above its unguarded twin. For example, (null, "userA", default) hits the third
		/// case and calls SetImpersonatedLogin("userA", null), while (null, "userA", env) falls to
		/// the fourth and passes env.Id.
		/// </summary>
		public void SetNewConnectionInformation(ServerSet serverSet, String impersonatedLogin, ServerEnvironment environment, KeyValuePair<string, string>[] bootstrapParams)
		{
			switch ((serverSet, impersonatedLogin, environment))
			{
				// Nothing to change: there is no server set, no login, and the environment is the
				// default.
				case (null, null, var root) when root.IsDefault:
					break;

				// Only the environment differs, so SwitchToEnvironment is called with a null
				// server set.
				case (null, null, var environment1):
					SwitchToEnvironment(null, environment1);
					break;

				case (null, var impersonatedLogin1, var environment2) when environment2.IsDefault:
					SetImpersonatedLogin(impersonatedLogin1, null);
					break;

				case (null, var impersonatedLogin2, var environment3):
					SetImpersonatedLogin(impersonatedLogin2, environment3.Id);
					break;

				// New servers with the default environment keep the current ImpersonatedAs rather
				// than clearing it.
				case (var serverSet1, null, var environment4) when environment4.IsDefault:
					SetConnectionInformation(serverSet1, ImpersonatedAs);
					break;

				// A non-default environment without a login goes through SwitchToEnvironment with
				// the new server set.
				case (var serverSet2, null, var environment5):
					SwitchToEnvironment(serverSet2, environment5);
					break;

				case (var serverSet3, var impersonatedLogin3, var environment6) when environment6.IsDefault:
					SetConnectionInformation(serverSet3, impersonatedLogin3);
					break;

				// The environment is written onto the passed server set object before it is
				// applied, so the caller's instance is changed too.
				case (var serverSet4, var impersonatedLogin4, var environment7):
					serverSet4.Environment = environment7;
					SetConnectionInformation(serverSet4, impersonatedLogin4);
					break;
			}
		}

		/// <summary>
		/// Stores the server set and rebuilds EnvironmentName from its environment id, which is
		/// null when the set has no environment. It points Avalanche at that id and gives GvIpc
		/// connection points built from the set and any configured GvIpc points. It then runs the
		/// same invalidation sequence as SetImpersonatedLogin.
		/// </summary>
		private void SetConnectionInformation(ServerSet serverSet, string impersonatedLogin)
		{
			ImpersonatedAs = impersonatedLogin;
			var Environment = serverSet.Environment;
			_serverSet = serverSet;
			EnvironmentName = MakeEnvironmentName(_serverSet, Environment?.Id, Environment?.Id);
			AvalancheConnection.SetEnvironment(Environment?.Id);
			Connection.SetNewServersWithImpersonatedLogin(impersonatedLogin,
				serverSet.ToConnectionPointSet(AppConfig.GvIpc.ConnectionPointSet?.ConnectionPoints, Environment?.Id));
			InvalidateSymboltree();
			InvalidateUdfCache();
			InvalidateNewsSources();
			PurgeCaches();
			InitUserPermissions();
		}

		/// <summary>
		/// Called by the maintenance timer (state is ignored) and once more from Dispose. It
		/// releases parked requests in every timed cache and asks the exact symbol search to
		/// schedule a purge of expired entries. It also clears the symbol units cache once that
		/// cache is older than SymbolUnitsExpirationThreshold.
		/// </summary>
		private void OnMaintenanceTimerTick(object state)
		{
			_timeSeriesTimedCache.ClearParkedRequests();
			_curvesTimedCache.ClearParkedRequests();
			_quotesTimedCache.ClearParkedRequests();
			_optionAnalyticsTimedCache.ClearParkedRequests();
			_historyPreviewCache.ClearParkedRequests();
			_liveTableTimedCache.ClearParkedRequests();
			_exactSymbolSearchService.TrySchedulePurgeExpired();

			// The cache dictionary itself is the lock object for both its contents and the update
			// timestamp.
			lock (_cachedSymbolUnits)
			{
				//let's clear the symbol units cache
				if (_lastSymbolUnitsCacheUpdate.HasValue)
				{
					// Both sides are ticks. If the threshold were 6,000,000,000 ticks (10
					// minutes), a cache updated 11 minutes ago is cleared. The timestamp is then
					// reset to null, so this check stays off until the next update.
					if (DateTime.UtcNow.Ticks - _lastSymbolUnitsCacheUpdate.Value > SymbolUnitsExpirationThreshold)
					{
						_lastSymbolUnitsCacheUpdate = null;
						_cachedSymbolUnits.Clear();
					}
				}
			}
		}

		#endregion
		#region MarketConnection Members

		public AsyncServerConnection Connection => this._connection;

		public IAvalancheConnection AvalancheConnection => this._avalancheConnection;

		public ServerSetSource? SererSetSource => _serverSet?.Source;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The 0-to-1 swap lets only the first caller run cleanup; any later or concurrent call
			// sees 1 and skips all of it.
			if (Interlocked.CompareExchange(ref _disposeStatus, 1, 0) == 0)
			{
				this._connection.Dispose();
				// The chat connection may be null and is disposed while holding _chatServiceLock.
				lock(_chatServiceLock)
				{
					_chatServiceConnection?.Dispose();
				}
				_newsSourcesSource?.Dispose();
				// Cleared after disposal so the field no longer refers to the disposed object.
				_newsSourcesSource = null;
				_rootSymbols?.Dispose();

				// A final maintenance pass releases parked cache requests before the timer that
				// drives these passes is disposed.
				OnMaintenanceTimerTick(null);
				_maintenanceTimer.Dispose();
				_exchangesIndexer.Dispose();
				_dataProvidersIndexer.Dispose();
				_refreshTokenTimer?.Dispose();
			}
		}

		
		/// <summary>
		/// CompareExchange with equal value and comparand never changes _disposeStatus; here it
		/// serves only as a fenced read that yields 1 once disposal has started.
		/// </summary>
		public bool IsDisposed
		{
			get
			{
				//Thread-safe read
				return Interlocked.CompareExchange(ref _disposeStatus, 1, 1) == 1;
			}
		}

		/// <summary>
		/// Returns this connection when T is a type it implements and null otherwise. For example,
		/// AsFacet&lt;QuoteFacet&gt;() yields this; no other object is ever returned.
		/// </summary>
		public T AsFacet<T>() where T : class, MarketConnection
		{
			if (typeof(T).IsAssignableFrom(typeof(GvIpcMarketConnection))) return (T)(MarketConnection)this;
			return null;
		}

		#endregion

		/// <summary>
		/// Each call creates a new wrapper around this connection and passes the hibernation flag
		/// through.
		/// </summary>
		MarketConnection WrappableMarketConnection.GetDisposableWrapper(bool isHibernationAllowed)
		{
			return new MarketConnectionWrapper(this, isHibernationAllowed);
		}

		public string EnvironmentName { get; private set; }

		/// <summary>
		/// Updates only the stored server set and EnvironmentName, leaving both connections
		/// untouched. It then raises EnvironmentChanged with true for the given id, or does nothing
		/// if there are no subscribers.
		/// </summary>
		public void AdjustForUsernameSwitch(String environmentId, ServerSet serverSet)
		{
			_serverSet = serverSet;
			EnvironmentName = MakeEnvironmentName(_serverSet, environmentId, environmentId);
			EnvironmentChanged?.Invoke(environmentId, true);
		}

		#region TimeSeriesFacet Members

		/// <summary>
		/// The builders receive a clone of the symbol rather than the caller's instance. Daily goes
		/// through parameter handling, weekly to yearly are rolled up from daily, intraday and
		/// tick/range are fetched directly, and seasonal has its own path; any other type throws.
		/// </summary>
		public TimeSeries GetTimeSeries(SymbolEntity symbol, Aggregation aggregation)
		{
			var clone = symbol.Clone();
			switch (aggregation.Type)
			{
				case AggregationType.Daily:
					return GetDailyTimeSeries(clone);
				case AggregationType.Weekly:
				case AggregationType.Monthly:
				case AggregationType.Quarterly:
				case AggregationType.Yearly:
					return GetAggregatedDailyTimeSeriesDirect(clone, aggregation);
				case AggregationType.Intraday:
					return GetIntradayTimeSeriesDirect(clone, aggregation);
				case AggregationType.Tick:
				case AggregationType.Range:
					return GetTickTimeSeriesDirect(clone, aggregation);
				case AggregationType.Seasonal:
					return GetSeasonalTimeSeries(clone, aggregation);
			}

			throw new ArgumentException($"Invalid aggregation type ({aggregation.Type})");
		}

		/// <summary>
		/// Maps the seasonal period to the aggregation whose bars feed it. Day uses plain Daily,
		/// Week and Month carry the price selection, and any other seasonal type throws.
		/// </summary>
		static private Aggregation GetUnderlyingSeasonalAggregation(
			AggregatedPriceSelection priceSelection,
			SeasonalType seasonalType)
		{
			switch (seasonalType)
			{
				case SeasonalType.Day:
					return Aggregation.Daily;
				case SeasonalType.Week:
					return Aggregation.Weekly(priceSelection);
				case SeasonalType.Month:
					return Aggregation.Monthly(priceSelection);
			}

			throw new ArgumentException("Invalid seasonal type", "seasonalType");
		}

		/// <summary>
		/// Applies only to daily underlying data on a parametrized symbol without its own
		/// TargetDataFilling. In that case a clone gets daily normal filling added; every other
		/// symbol is returned as passed.
		/// </summary>
		static private SymbolEntity GetUnderlyingSeasonalSymbol(SymbolEntity symbol, Aggregation aggregation)
		{
			if (aggregation == Aggregation.Daily)
			{
				var parametrizedSymbol = symbol as ParametrizedSymbolEntity;
				if (parametrizedSymbol != null && !parametrizedSymbol.Contains<TargetDataFilling>())
				{
					symbol = parametrizedSymbol.Clone();
					((ParametrizedSymbolEntity)symbol).Set(
						new TargetDataFilling(DataFillingFrequency.Daily, DataFillingFillType.Normal));
				}
			}

			return symbol;
		}

		/// <summary>
		/// Continuation charts become a ConcatTimeSeries. For other parametrized symbols,
		/// TargetDataFilling and TargetLeadLag are removed from a clone, so the cached daily series
		/// is keyed without them, and then reapplied as proxies. With neither parameter present,
		/// the passed symbol is used as it is.
		/// </summary>
		private TimeSeries GetDailyTimeSeries(SymbolEntity symbol)
		{
			var parametrizedSymbol = symbol.Clone() as ParametrizedSymbolEntity;
			if (parametrizedSymbol != null)
			{
				if (parametrizedSymbol is ContinuationChartEntity continuation)
					return GetContinuationTimeSeries(continuation, Aggregation.Daily);

				var targetFilling = ParameterHelpers.GetAndRemove<TargetDataFilling>(parametrizedSymbol);
				var leadLag = ParameterHelpers.GetAndRemove<TargetLeadLag>(parametrizedSymbol);

				if (targetFilling != null || leadLag != null)
				{
					var dailyTimeSeries = GetDailyTimeSeriesDirect(parametrizedSymbol);

					if (targetFilling != null)
					{
						dailyTimeSeries = DataFillingTimeSeriesProxy.Make(
							dailyTimeSeries, targetFilling.Frequency, targetFilling.FillType);
					}

					// Applied after filling, so the lead/lag shift works on the filled daily rows.
					if (leadLag != null)
					{
						dailyTimeSeries = LeadLagTimeSeriesProxy.Make(dailyTimeSeries,
							new LeadLagOptions(leadLag.Type, leadLag.Periods));
					}

					return dailyTimeSeries;
				}
			}

			return GetDailyTimeSeriesDirect(symbol);
		}

		/// <summary>
		/// The cache key is the symbol key paired with Daily. The factory receives the dispose and
		/// release callbacks supplied by the cache and hands them to the series it builds.
		/// </summary>
		private TimeSeries GetDailyTimeSeriesDirect(SymbolEntity symbol)
		{
			var key = Tuple.Create(GetSymbolEntityKey(symbol), Aggregation.Daily);
			return _timeSeriesTimedCache.GetOrAdd(
				key,
				(key, callOnDispose, releasingCallback) =>
				{
					// Custom symbols compute their own series, and the predicate lets them ask
					// whether a component series is already in this cache. A result that is not a
					// CountedTimeSeries is wrapped so it carries the cache's callbacks.
					if (symbol is CustomSymbolEntity custom)
					{
						var customSeries = custom.GetTimeSeries(
							this,
							Aggregation.Daily,
							(ent, agg) => _timeSeriesTimedCache.ContainsKey(Tuple.Create(ent, agg)));

						if (!(customSeries is CountedTimeSeries nativeTimeSeries))
							nativeTimeSeries = CountedTimeSeriesProxy.Make(customSeries, callOnDispose, releasingCallback);
						return nativeTimeSeries;
					}
					else
						return new DailyTimeSeries(this, _connection, key.Item1.Clone(), SymbolFieldSetKey.From(symbol), callOnDispose, releasingCallback);
				});
		}

		private TimeSeries GetContinuationTimeSeries(ContinuationChartEntity continuation, Aggregation aggregation)
		{
			return new ConcatTimeSeries(this, continuation, aggregation);
		}

		/// <summary>
		/// Continuation charts bypass the cache. Otherwise the daily series is taken from the
		/// custom symbol, or from GetDailyTimeSeries so filling and lead/lag still apply. It is
		/// then rolled up by AggregatedTimeSeries using the key's type and price selection, the
		/// default high/low method and DayOfWeek.Sunday.
		/// </summary>
		private TimeSeries GetAggregatedDailyTimeSeriesDirect(SymbolEntity symbol, Aggregation aggregation)
		{
			if (symbol.Clone() is ContinuationChartEntity continuation)
				return GetContinuationTimeSeries(continuation, aggregation);

			var key = Tuple.Create(GetSymbolEntityKey(symbol), aggregation);
			return _timeSeriesTimedCache.GetOrAdd(
				key,
				(key, callOnDispose, releasingCallback) =>
				{
					TimeSeries dailyTimeSeries;
					if (symbol is CustomSymbolEntity custom)
					{
						dailyTimeSeries = custom.GetTimeSeries(
							this,
							Aggregation.Daily,
							(ent, agg) => _timeSeriesTimedCache.ContainsKey(Tuple.Create(ent, agg)));
					}
					else
						dailyTimeSeries = GetDailyTimeSeries(key.Item1);
					var method = new AggregationMethod(key.Item2.Type, default(HighLowAggregationMethod), false,
						DayOfWeek.Sunday, key.Item2.PriceSelection, null);
					return AggregatedTimeSeries.Make(
						key.Item1.Expression, dailyTimeSeries, method, callOnDispose, key.Item2, releasingCallback);
				});
		}

		/// <summary>
		/// Same pattern for intraday series. The bar length in minutes comes from the key's
		/// aggregation, and the whole aggregation is part of the cache key.
		/// </summary>
		private TimeSeries GetIntradayTimeSeriesDirect(SymbolEntity symbol, Aggregation aggregation)
		{
			var key = Tuple.Create(GetSymbolEntityKey(symbol), aggregation);
			return _timeSeriesTimedCache.GetOrAdd(
				key,
				(key, callOnDispose, releasingCallback) =>
				{
					if (symbol is CustomSymbolEntity custom)
					{
						var customSeries = custom.GetTimeSeries(
							this,
							Aggregation.Intraday(key.Item2.Minutes),
							(ent, agg) => _timeSeriesTimedCache.ContainsKey(Tuple.Create(ent, agg)));

						if (!(customSeries is CountedTimeSeries nativeTimeSeries))
							nativeTimeSeries = CountedTimeSeriesProxy.Make(customSeries, callOnDispose, releasingCallback);
						return nativeTimeSeries;
					}
					else
					{
			return new IntradayTimeSeries(
						this, _connection, key.Item1.Clone(),
						SymbolFieldSetKey.From(symbol), key.Item2.Minutes, callOnDispose, releasingCallback);
					}
				});
		}

		/// <summary>
		/// Tick and Range share this path, and the type from the key tells TickTimeSeries which of
		/// the two to build. Custom symbols are asked for Aggregation.Tick in both cases.
		/// </summary>
		private TimeSeries GetTickTimeSeriesDirect(SymbolEntity symbol, Aggregation aggregation)
		{
			var key = Tuple.Create(GetSymbolEntityKey(symbol), aggregation);
			return _timeSeriesTimedCache.GetOrAdd(
				key,
				(key, callOnDispose, releasingCallback) =>
				{
					if (symbol is CustomSymbolEntity custom)
					{
						var customSeries = custom.GetTimeSeries(
							this,
							Aggregation.Tick,
							(ent, agg) => _timeSeriesTimedCache.ContainsKey(Tuple.Create(ent, agg)));

						if (!(customSeries is CountedTimeSeries nativeTimeSeries))
							nativeTimeSeries = CountedTimeSeriesProxy.Make(customSeries, callOnDispose, releasingCallback);
						return nativeTimeSeries;
					}
					else
					{
						return new TickTimeSeries(this, _connection, key.Item1.Clone(),
							SymbolFieldSetKey.From(symbol), callOnDispose, key.Item2.Type, releasingCallback);
					}
				});
		}

		/// <summary>
		/// When From or To differ from the default range for the seasonal type, the default-range
		/// series (keeping the price selection) is fetched and trimmed by
		/// SeasonalDateRangeTimeSeries. Different date ranges for one symbol and type therefore
		/// share one cached series. A request with the default range is served directly.
		/// </summary>
		private TimeSeries GetSeasonalTimeSeries(SymbolEntity symbol, Aggregation aggregation)
		{
			if (!Aggregation.Seasonal(aggregation.SeasonalType).From.Equals(aggregation.From) ||
				!Aggregation.Seasonal(aggregation.SeasonalType).To.Equals(aggregation.To))
			{
				var timeSeries =
					GetSeasonalTimeSeriesDirect(
						symbol, Aggregation.Seasonal(aggregation.SeasonalType, aggregation.PriceSelection));

				return SeasonalDateRangeTimeSeries.Make(
					timeSeries, aggregation.SeasonalType, aggregation.From, aggregation.To);
			}
			else
				return GetSeasonalTimeSeriesDirect(symbol, aggregation);
		}

		/// <summary>
		/// Builds seasonal data from the underlying daily, weekly or monthly series. For non-custom
		/// symbols that series comes back through GetTimeSeries, so it is cached in its own right
		/// and, when daily, gets normal daily filling from GetUnderlyingSeasonalSymbol.
		/// </summary>
		private TimeSeries GetSeasonalTimeSeriesDirect(SymbolEntity symbol, Aggregation aggregation)
		{
			var key = Tuple.Create(GetSymbolEntityKey(symbol), aggregation);
			return _timeSeriesTimedCache.GetOrAdd(
				key,
				(key, callOnDispose, releasingCallback) =>
				{
					var underlyingAggregation =
						GetUnderlyingSeasonalAggregation(key.Item2.PriceSelection, key.Item2.SeasonalType);
					if (symbol is CustomSymbolEntity custom)
					{
						var underlyingSeries = custom.GetTimeSeries(
							this,
							underlyingAggregation,
							(ent, agg) => _timeSeriesTimedCache.ContainsKey(Tuple.Create(ent, agg)));
						return new SeasonalTimeSeries(underlyingSeries, key.Item2.SeasonalType, callOnDispose, releasingCallback);
					}
					else
					{
						var underlyingSymbol = GetUnderlyingSeasonalSymbol(key.Item1, underlyingAggregation);
						var underlyingSeries = GetTimeSeries(underlyingSymbol, underlyingAggregation);

						return new SeasonalTimeSeries(
							underlyingSeries, key.Item2.SeasonalType, callOnDispose, releasingCallback);
					}
				});
		}

		#endregion

		#region SymbolTreeFacet Members

		/// <summary>
		/// Read from the server set stored by SetConnectionInformation or AdjustForUsernameSwitch.
		/// </summary>
		public bool LocalSymbolsSupported
		{
			get
			{
				return _serverSet.LocalSymbolsSupported;
			}
		}

		/// <summary>
		/// Creates the local symbols root once, wrapping the main tree root from the getter, and
		/// returns the same instance afterwards. An unsupported environment only logs a warning
		/// (asserting in debug builds), and the root is still created.
		/// </summary>
		private LocalSymbolsTreeRootNode EnsureLocalSymbolsTreeRootNode(
			Func<SymbolTreeNodeBase> symbolTreeRootGetter)
		{
			lock (this._treeLockObject)
			{
				if (!LocalSymbolsSupported)
				{
					QuadeRex.Diagnostics.TraceExt.TraceWarningWithDebugAssert("Attempting to request Local Symbols root which is not supported with current server environment.");
				}

				if (this._localSymbolsTreeRoot == null)
				{					
					this._localSymbolsTreeRoot = new LocalSymbolsTreeRootNode(symbolTreeRootGetter());
				}
				return this._localSymbolsTreeRoot;
			}		
		}

		/// <summary>
		/// C# locks are re-entrant, so taking _treeLockObject here and again inside
		/// EnsureLocalSymbolsTreeRootNode is allowed. Callers receive the branch that
		/// PerThreadSymbolTreeBranch selects for the shared root.
		/// </summary>
		public SymbolTreeBranch LocalSymbolsTreeRoot
		{
			get
			{
				lock (this._treeLockObject)
				{
					LocalSymbolsTreeRootNode localSymbolsTreeRoot =
						EnsureLocalSymbolsTreeRootNode(EnsureSymbolTreeRootNode);

					return localSymbolsTreeRoot == null ? null :
						PerThreadSymbolTreeBranch.GetAppropriate(localSymbolsTreeRoot);
				}
			}
		}

		/// <summary>
		/// The local symbol and folder operations below share one shape: build the query on the
		/// Avalanche connection and wrap it in a synchronized result, passing true.
		/// </summary>
		public LocalSymbolsOperationResult<bool?> CreateSymbol(
			MarketSymbolInfo definition, Suid? parentFolderId = null)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.CreateSymbol
					(_avalancheConnection, definition, parentFolderId), true);
		}

		public LocalSymbolsOperationResult<bool?> ModifySymbol(MarketSymbolInfo definition)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.EditSymbol(_avalancheConnection, definition), true);
		}

		public LocalSymbolsOperationResult<bool?> RenameSymbol(string symbolName, string newSymbolName)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.RenameSymbol(_avalancheConnection, symbolName, newSymbolName), true);
		}

		public LocalSymbolsOperationResult<bool?> MoveSymbol(string symbolName, Suid? newParentFolderId = null)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.MoveSymbol
					(_avalancheConnection, symbolName, newParentFolderId), true);
		}

		public LocalSymbolsOperationResult<bool?> DeleteSymbol(string symbolName, bool deleteAll)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.DeleteSymbol(_avalancheConnection, symbolName, deleteAll), true);
		}

		/// <summary>
		/// Differs from the other operations only in its result type, which yields the new folder
		/// id.
		/// </summary>
		LocalSymbolsOperationResult<Suid?> LocalSymbolsFacet.CreateFolder(
			string folderName, string description, Suid? parentFolderId)
		{
			return new LocalSymbolsFolderEditResult(
				LocalSymbolsQueries.CreateFolder(_avalancheConnection, folderName, description, parentFolderId), true);
		}

		LocalSymbolsOperationResult<bool?> LocalSymbolsFacet.RenameFolder(
			Suid folderId, string newFolderName)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.RenameFolder(_avalancheConnection, folderId, newFolderName), true);
		}

		LocalSymbolsOperationResult<bool?> LocalSymbolsFacet.MoveFolder(
			Suid folderId, Suid? newParentFolderId)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.MoveFolder(_avalancheConnection, folderId, newParentFolderId), true);
		}

		LocalSymbolsOperationResult<bool?> LocalSymbolsFacet.DeleteFolder(Suid folderId, bool deleteAll)
		{
			return new LocalSymbolQuerySyncResult(
				LocalSymbolsQueries.DeleteFolder(_avalancheConnection, folderId, deleteAll), true);
		}

		/// <summary>
		/// A new resolver is built on each read, using the cached user data sources for the current
		/// sync context.
		/// </summary>
		public SynchronizedResult<bool> IsDataHubEnabled
		{
			get
			{
				//DH-13250: using user data sources cache
				return new DataHubEnabledFlagResolver(_userDataSourcesCache.GetUserDataSources(SyncContextKey.Current, true));
			}
		}

		/// <summary>
		/// Works like the local symbols root: created once under the tree lock from the main tree
		/// root, then reused, but without the support check.
		/// </summary>
		private DataHubSymbolTreeRootNode EnsureDataHubSymbolsTreeRootNode(
			Func<SymbolTreeNodeBase> symbolTreeRootGetter)
		{
			lock (this._treeLockObject)
			{
				if (this._dataHubSymbolsTreeRoot == null)
				{
					this._dataHubSymbolsTreeRoot = new DataHubSymbolTreeRootNode(symbolTreeRootGetter());
				}
				return this._dataHubSymbolsTreeRoot;
			}
		}

		public SymbolTreeBranch DataHubSymbolsTreeRoot
		{
			get
			{
				lock (this._treeLockObject)
				{
					DataHubSymbolTreeRootNode dataHubSymbolTreeRoot =
						EnsureDataHubSymbolsTreeRootNode(EnsureSymbolTreeRootNode);

					return dataHubSymbolTreeRoot == null ? null :
						PerThreadSymbolTreeBranch.GetAppropriate(dataHubSymbolTreeRoot);
				}
			}
		}

		/// <summary>
		/// Keeps only query rows whose Search equals the text exactly and projects Treepath.
		/// Disposing the returned view also disposes the underlying live list.
		/// </summary>
		public DisposableLiveList<string> GetDataHubSymbolTreePath(string searchText)
		{
			var liveList = DefaultLiveList.FromQuery(()=>AvalancheQueries.GetSymbolTreePath(_avalancheConnection).Where(row => row.Search == searchText).Select(row => row.Treepath));
			return new SynchronizedLiveListView<string>(liveList, liveList.Dispose);
		}

		/// <summary>
		/// Unlike IsDataHubEnabled, this passes false to the cache and holds the cache's lock while
		/// fetching.
		/// </summary>
		public SynchronizedResult<ReadOnlyArray<UserDataSource>> GetUserDataSources()
		{
			lock (_userDataSourcesCache)
			{
				//let's return sync result.
				return _userDataSourcesCache.GetUserDataSources(SyncContextKey.Current, false);
			}
		}

		/// <summary>
		/// The symbol tree is invalidated after the request whether or not it succeeded. A failure
		/// then throws a CdhException carrying the result's detailed message, dialog instructions
		/// and failure reason.
		/// </summary>
		public async Task CreateSymbolAsync(NewCdhSymbolData data)
		{
			var request = BuildCreateSymbolRequest(data);
			var result = await CreateCdhSymbolAsync(request);
			InvalidateSymboltree();
			if (!result.Success)
			{
				throw new CdhException("Unable to create new symbol.", null, result.MessageWithDetails)
				{
					DialogInstructions = result.DialogInstructions,
					FailureReason = result.FailureReason
				};
			}
		}

		/// <summary>
		/// Query rows become a synchronized result, which is then parsed into categories by
		/// ParseSymbolCategories.
		/// </summary>
		public SynchronizedResult<IEnumerable<CdhSymbolCategory>> GetSymbolCategories()
		{
			var request = AvalancheQueries.GetCdhSymbolCategories(_avalancheConnection);
			return request.Select().ToSynchronizedResult(true).Select(ParseSymbolCategories);
		}

		#endregion LocalSymbolsFacet Members
		#region Symbol Chain facets

		/// <summary>
		/// Lookup order: an existing view for this root and the current sync context gets its count
		/// raised and is returned. Failing that, a cached live chain for the root is wrapped in a
		/// new view. Otherwise a new live chain is created, cached and wrapped, and its removal
		/// callback takes the same lock to delete its entry.
		/// </summary>
		public LiveSymbolChainSymbols GetChain(
			ChainUnderlierEntity rootOrUnderlier, DateTime expirationDate,
			string securityType = null, string exchangeCode = null)
		{
			lock (this._cachedChains)
			{
				PerContextSymbolChainSymbolsWrapper perContextResult = null;
				SyncContextKey context = SyncContextKey.Current;
				var key = (rootOrUnderlier, context);
				// Without a sync context, the per-context view cache is not consulted.
				if (context != null)
				{
					if (_perContextCachedChains.TryGetValue(key, out perContextResult))
					{
						perContextResult.IncrementRefCount();
						return perContextResult;
					}
				}

				// Cached chains are keyed by root only, so an existing chain is reused regardless
				// of this call's expiration date, security type or exchange.
				if (this._cachedChains.TryGetValue(rootOrUnderlier, out var result))
				{
					return AddSymbolChainView(key, result, true);
				}

				result = new LiveDataHubSymbolChainSymbolsImpl(_avalancheConnection, rootOrUnderlier, () =>
				{
					lock (this._cachedChains)
					{
						this._cachedChains.Remove(rootOrUnderlier);
					}
				}, expirationDate, securityType, exchangeCode);

				this._cachedChains[rootOrUnderlier] = result;
				key = (rootOrUnderlier, context);
				return AddSymbolChainView(key, result, false);
			}
		}

	}

	#endregion LiveSymbolsFacet Members
}
