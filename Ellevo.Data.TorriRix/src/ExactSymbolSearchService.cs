/*
 * Resolves a symbol name to exactly one MarketSymbol through a cache that holds two kinds of
 * entries: static results written in from other queries, and live requests run against the
 * Avalanche connection. Search hands the name to the cache, which builds live requests through
 * MakeLiveSymbolSearchResultInstance. Each live request lazily creates one shared Hub under a
 * lock, and the Hub runs the exact-symbol query and hands out one view per sync context. A result
 * exists only once the query returns exactly one row and the connection's TimeZones metadata has
 * also synchronized, so until then the Hub watches TimeZones status changes. When the Hub is
 * released it unsubscribes, clears its parent's reference and fires the cache's release callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using JetBrains.Annotations;
using QuadeRex.Collections;
using QuadeRex.Strings;
using Ellevo.Data.Curve;

namespace Ellevo.Data.TorriRix
{
	internal sealed partial class ExactSymbolSearchService : SymbolInfoDataCacheWriter
	{
		#region Private fields

		/// <summary>
		/// Each live request uses this connection for two things: its Avalanche connection to
		/// query, and its TimeZones to resolve each result's time zone.
		/// </summary>
		private readonly GvIpcMarketConnection _marketConnection;
		private readonly ExactSymbolSearchCache _singleSymbolCache;

		#endregion

		#region Ctor

		public ExactSymbolSearchService(GvIpcMarketConnection marketConnection)
		{
			_marketConnection = marketConnection ?? throw new ArgumentNullException(nameof(marketConnection));
			// Both factories are instance methods, so every live request the cache creates shares
			// this service's market connection.
			_singleSymbolCache = new ExactSymbolSearchCache(MakeLiveSymbolSearchResultInstance, MakeStaticSymbolSearchResultInstance);
		}

		#endregion

		#region Public methods

		public SynchronizedResult<MarketSymbol> Search([NotNull] string symbolName, SyncContextKey syncContext)
		{
			// The returned result may still be pending, and its status and result update as the
			// underlying query and TimeZones synchronize.
			return _singleSymbolCache.Get(symbolName, syncContext);
		}

		public void Purge()
		{
			_singleSymbolCache.Purge();
		}

		public void TrySchedulePurgeExpired()
		{
			_singleSymbolCache.TrySchedulePurgeExpired();
		}

		/// <summary>
		/// The search string is not used here; each written row is keyed by its own Symbol instead.
		/// </summary>
		public void Write(string searchString, IEnumerable<SymbolInfoData> queryResult)
		{
			_singleSymbolCache.Write(queryResult);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Passes the cache's release and load callbacks through unchanged, so the Hub can report
		/// back to the cache.
		/// </summary>
		private ExactSymbolSearchLiveRequest MakeLiveSymbolSearchResultInstance(string searchString, object a, Action onReleased, Action<MarketSymbol> onLoaded)
		{
			return new ExactSymbolSearchLiveRequest(_marketConnection, searchString, onReleased, onLoaded);
		}

		/// <summary>
		/// Wraps an already known symbol as an immediately available result.
		/// </summary>
		private StaticSynchronizedResult<MarketSymbol> MakeStaticSymbolSearchResultInstance(string searchString, MarketSymbol payload)
		{
			return new StaticSynchronizedResult<MarketSymbol>(payload);
		}

		/// <summary>
		/// Narrows the Avalanche exact-search query to rows whose Symbol equals the given text
		/// exactly, then passes it on to InternalExactSymbolSearch.
		/// </summary>
		private static IAsyncQueryResult<SymbolSearchQueryResult> MakeExactSymbolSearchQuery(IAvalancheConnection connection, string symbol)
		{
			return InternalExactSymbolSearch(AvalancheQueries.ExactSymbolSearch(connection)
				.Where((Expression<Func<AvalancheKnownFields, bool>>)((x) => x.Symbol == symbol)));
		}

		#endregion

		#region Nested types

		private sealed class ExactSymbolSearchCache : LiveAndStaticCache<string, SynchronizedResult<MarketSymbol>, ExactSymbolSearchLiveRequest, StaticSynchronizedResult<MarketSymbol>, MarketSymbol>
		{
			/// <summary>
			/// The base cache is built with a twenty-minute time span.
			/// </summary>
			public ExactSymbolSearchCache(MakeLiveInstanceHandler makeLiveInstanceHandler, MakeStaticInstanceHandler makeStaticInstanceHandler)
				: base(makeLiveInstanceHandler, makeStaticInstanceHandler, TimeSpan.FromMinutes(20))
			{
			}

			public void Write(IEnumerable<SymbolInfoData> queryResult)
			{
				// Chain rows (ChainSymbolInfoData) become ChainSymbolInfoImpl and the rest become
				// MarketSymbolInfoImpl, each wrapped as a static result keyed by data.Symbol.
				var cachableData = queryResult.Select((data) => new KeyValuePair<string, StaticSynchronizedResult<MarketSymbol>>(data.Symbol, new StaticSynchronizedResult<MarketSymbol>(MarketSymbolInfoImpl.FromSymbolInfoData(in data))));
				WriteStaticCache(cachableData);
			}
		}

		/// <summary>
		/// Owns at most one Hub at a time, and all sync contexts that ask for the same search
		/// string share that Hub and its query.
		/// </summary>
		private sealed class ExactSymbolSearchLiveRequest : LiveCacheInstance<SynchronizedResult<MarketSymbol>>
		{
			/// <summary>
			/// Guards _hub both in GetPerContextView and in the Hub's release callback, so creating
			/// and clearing the Hub never interleave.
			/// </summary>
			private readonly object _syncRoot = new object();
			private readonly GvIpcMarketConnection _marketConnection;
			private readonly string _searchString;
			private readonly Action _onReleased;
			private readonly Action<MarketSymbol> _onLoaded;
			/// <summary>
			/// Null until the first view is requested, and null again after the Hub is released.
			/// </summary>
			private Hub _hub;

			public ExactSymbolSearchLiveRequest(GvIpcMarketConnection connection, string searchString, Action onReleased, Action<MarketSymbol> onLoaded)
			{
				_marketConnection = connection ?? throw new ArgumentNullException(nameof(connection));
				_searchString = searchString ?? throw new ArgumentNullException(nameof(searchString));
				_onLoaded = onLoaded ?? throw new ArgumentNullException(nameof(onLoaded));
				// The release callback is optional, while the connection, the search string and
				// the load callback are required.
				_onReleased = onReleased;
			}

			public SynchronizedResult<MarketSymbol> GetPerContextView(SyncContextKey syncContext)
			{
				lock (_syncRoot)
				{
					// The first caller's context becomes the Hub's home context. After a release,
					// the next call builds a new Hub and therefore starts a new query.
					if (_hub == null)
					{
						_hub = new Hub(this, syncContext, _marketConnection.TimeZones, () =>
						{
							lock (_syncRoot)
							{
								// Clearing the reference under the same lock makes a later
								// GetPerContextView build a fresh Hub instead of reusing the
								// released one.
								_hub = null;
								_onReleased?.Invoke();
							}
						});
					}

					return _hub.GetPerContextView(syncContext);
				}
			}

			/// <summary>
			/// Starts a new Avalanche query each time it is called, and only the Hub constructor
			/// calls it.
			/// </summary>
			private SynchronizedResult<IEnumerable<SymbolSearchQueryResult>> GenerateQuery()
			{
				var query = MakeExactSymbolSearchQuery(_marketConnection.AvalancheConnection, _searchString);
				var genericQueryResult = new SynchronizedResultFromAsyncQuery<SymbolSearchQueryResult>(query);
				return genericQueryResult;
			}

			private sealed class Hub : LiveResultHubBase<MarketSymbol, SynchronizedResult<MarketSymbol>, SynchronizedResult<IEnumerable<SymbolSearchQueryResult>>>
			{
				private readonly ExactSymbolSearchLiveRequest _parent;
				private readonly Action _onReleased;
				private readonly TimeZones _timeZones;

				public Hub(ExactSymbolSearchLiveRequest parent, SyncContextKey homeContext, TimeZones timeZones, Action onReleased)
					: base(homeContext)
				{
					_parent = parent ?? throw new ArgumentNullException(nameof(parent));
					_onReleased = onReleased;
					_timeZones = timeZones;
					// The query is assigned before HasResult is checked, so the constructor can
					// tell whether a result is already available without waiting.
					Query = _parent.GenerateQuery();

					// A result needs TimeZones in Success, so the Hub listens for TimeZones status
					// changes only while it still has no result.
					if (!HasResult)
					{
						_timeZones.PropertyChanged += OnMetadataCombinedSyncStatusChanged;
					}
				}

				private string SearchString => _parent._searchString;

				protected override string DebugInstanceName => $"exact symbol search for \"{SearchString}\"";

				protected override SynchronizedResult<MarketSymbol> CreatePerContextView(SyncContextKey syncContext, Action onReleased, SynchronizationStatus status, string errorMessage, int? errorCode)
				{
					return new PerContextView(SearchString, syncContext, onReleased, status, errorMessage, errorCode);
				}

				protected override SynchronizedResult<MarketSymbol> CreateStaticView(MarketSymbol result, SynchronizationStatus status, string errorMessage, int? errorCode)
				{
					return new StaticSynchronizedResult<MarketSymbol>(status, errorMessage, errorCode, result);
				}

				private void OnMetadataCombinedSyncStatusChanged(object sender, PropertyChangedEventArgs e)
				{
					// Other TimeZones properties changing are ignored; only a change to the status
					// property moves the Hub forward.
					if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e))
					{
						switch (_timeZones.Status)
						{
							case SynchronizationStatus.Success:
								EvaluateResult();
								UpdatePerContextViews(); // a query that found no single symbol leaves no result to evaluate
								break;

							// No evaluation is done on error, but the views still refresh so that
							// UpdatePerContextView can fold the TimeZones error into them.
							case SynchronizationStatus.Error:
								UpdatePerContextViews();
								break;
						}
					}
				}

				/// <summary>
				/// TakeIfSingle rejects both empty and multi-row answers. For example, two rows
				/// matching "ABC" make this return false with a null result, even though the query
				/// itself succeeded.
				/// </summary>
				protected override bool TryHandleQueryResult(SynchronizedResult<IEnumerable<SymbolSearchQueryResult>> query, out MarketSymbol result)
				{
					if (query.Status == SynchronizationStatus.Success && _timeZones.Status == SynchronizationStatus.Success)
					{
						var queryResult = query.Result;
						if (queryResult != null && EnumerableExtensions.TakeIfSingle(queryResult, out var singleResult))
						{
							result = MakeResult(in singleResult, _timeZones);
							return true;
						}
					}

					result = null;
					return false;
				}

				protected override void UpdatePerContextView(SynchronizedResult<MarketSymbol> viewInstance, MarketSymbol result, SynchronizationStatus status, string errorMessage, int? errorCode)
				{
					// Each view's status combines the TimeZones status with the query status. The
					// query's error message wins, and the TimeZones message is used only when the
					// query gives none.
					var newStatus = WithSynchronizationStatusHelpers.GetAggregatedStatus(_timeZones.Status, status);
					var newErrorMessage = errorMessage ?? _timeZones.ErrorMessage;
					base.UpdatePerContextView(viewInstance, result, newStatus, newErrorMessage, errorCode);
				}

				protected override void OnResult(MarketSymbol result)
				{
					// Hands the loaded symbol to the cache's load callback.
					_parent._onLoaded(result);
				}

				protected override void OnReleased()
				{
					// Unsubscribes first, so a late TimeZones change cannot evaluate a Hub that is
					// being released. The callback runs last and clears the parent's _hub.
					_timeZones.PropertyChanged -= OnMetadataCombinedSyncStatusChanged;
					base.OnReleased();
					_onReleased?.Invoke();
				}

				private static ChainSymbolInfoImpl MakeResult(in SymbolSearchQueryResult symbolData, TimeZones timeZones)
				{
					// Picks the time zone from the row's exchange code together with its alternate
					// exchanges, using the TimeZones already known to be synchronized.
					var timeZone = Helpers.GetTimeZone(timeZones, symbolData.ExchangeCode, symbolData.AltExchanges);
					var nodeAttributes = NodeAttributeProviders.RegularSearchProvider(symbolData);
					// Every exact-search result is built as ChainSymbolInfoImpl, whether or not
					// the row belongs to a chain.
					return new ChainSymbolInfoImpl(symbolData, timeZone, nodeAttributes);
				}
			}

			/// <summary>
			/// A per-context view that additionally records which search string it belongs to.
			/// </summary>
			private sealed class PerContextView : LiveSynchronizedResultPerContextView<MarketSymbol>
			{
				public PerContextView(string searchString, SyncContextKey syncContext, Action onReleased, SynchronizationStatus status, string errorMessage, int? errorCode)
					: base(syncContext, onReleased, status, errorMessage, errorCode)
				{
					SearchString = searchString;
				}

				public string SearchString { get; }
			}

			#endregion
		}
	}
}
