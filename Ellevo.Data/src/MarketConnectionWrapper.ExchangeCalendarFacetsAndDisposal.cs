/*
 * Forwards requests for exchanges, data providers, quote chains, chat, history previews, live
 * tables, calendars, geospatial data, holidays, symbol information and frequencies to facets of
 * the underlying connection, and wraps each result. Most getters build a key, often a Tuple of the
 * result type and the arguments, and look it up in _activeWrappers through TryGetExistingWrapper,
 * which raises the wrapper's ref count on a hit. On a miss they create a wrapper and register it
 * through TrackWrapper, which removes the entry again when that wrapper is disposed. Both helpers
 * call VerifyThread, so these paths throw on any thread other than the one recorded in _threadId.
 * Dispose force-disposes every tracked wrapper and the separately held trees and lists, then
 * detaches this object's handlers from the real connection's credentials and status facets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
    /// <summary>
    /// Represents a connection to Veldelia solo or MGS.
    /// This class is NOT thread-safe - the methods and properties can only be used on the same thread that was used to create the instance.
    /// Holding a reference without owning it could be the source of memory leaks, since it possibly owns other resources.
    /// </summary>
    public partial class MarketConnectionWrapper : MarketConnection, IDisposable, WrappableMarketConnection, HibernatableMarketConnection, TimeSeriesFacet, SymbolTreeFacet, SymbolSearchFacet, CredentialsFacet, CredentialsProviderFacet, ChangePasswordFacet, AuthTokenProviderFacet, IdentityProviderFacet, UnitFacet, OptionChainModelFacet, ProductIdFacet, UserDefinedSymbolsFacet, LiveExchangeRateSourceListFacet, CurveFacet, ServerConnectionFacet, StatusFacet, QuoteFacet, DynamicQuoteFacet, QuoteChainFacet, NewsFacet, PriceFormatFacet, OptionAnalyticsFacet, OptionChainAnalyticsFacet, SymbolChainFacet, RootSymbolsFacet, AlertsFacet, PermissionedComponentsFacet, ExchangesFacet, DataProvidersFacet, VolumeAtPriceFacet, LocalSymbolsFacet, UploadPriceFacet, ChatFacet, HolidaysFacet, HistoryPreviewFacet, LiveTableFacet, SymbolPropertiesFacet, CalendarsFacet, GeospatialFacet, DataHubSymbolsFacet, DataHubChainFacet, DataHubMetadataFacet, FieldSetFacet, NativeFrequencyFacet
    {
        private static int __instanceCounter = 0;

        /// <summary>
        /// Shows relevant diagnostics if created.
        /// </summary>
        [Conditional("TRACEWRAPPING")]
        private static void TraceWrapping(string message)
        {
            TraceExt.TraceInfo(message);
        }

        /// <summary>
        /// A bare object used as a key marker compares by reference, so a key built from it can
        /// never equal a key built from a Type or a string.
        /// </summary>
        private static readonly object __exactSymbolSearchSingleMarker = new object();
        /// <summary>
        /// Used as the first Tuple item in the GetSymbolInformation keys; being a unique instance,
        /// it keeps those entries apart from every Type-keyed entry in _activeWrappers.
        /// </summary>
        private static readonly object __symbolInformationKey = new object();

        private partial class TimeLineWrapper : Wrapper<TimeLine>, TimeLine, Iterable<System.DateTime>
        {
            public TimeLineWrapper(TimeLine real) : base(real, false) { }

            private event Action<TimeLine, System.DateTime, System.DateTime> _changed;
            public event Action<TimeLine, System.DateTime, System.DateTime> Changed
            {
                // The lambda that hooks the real event is handed to AddHandler together with the
                // current delegate; the forwarding handler, not the subscriber, is what gets
                // attached to Real.
                add { _changed = AddHandler(value, _changed, () => Real.Changed += OnRealTimeLineChanged); }
                remove { _changed = RemoveHandler(value, _changed, () => Real.Changed -= OnRealTimeLineChanged); }
            }
            private void OnRealTimeLineChanged(TimeLine sender, System.DateTime startTime, System.DateTime endTime)
            {
                // Copying the delegate into a local before the null check means a concurrent
                // unsubscribe cannot make it null between the check and the call.
                var changed = _changed;
                if (changed != null)
                {
                    changed(this, startTime, endTime);
                }
            }

            private event Action<TimeLine> _lastTimeChanged;
            public event Action<TimeLine> LastTimeChanged
            {
                add { _lastTimeChanged = AddHandler(value, _lastTimeChanged, () => Real.LastTimeChanged += OnRealLastTimeChanged); }
                remove { _lastTimeChanged = RemoveHandler(value, _lastTimeChanged, () => Real.LastTimeChanged -= OnRealLastTimeChanged); }
            }
            private void OnRealLastTimeChanged(TimeLine sender)
            {
                var changed = _lastTimeChanged;
                if (changed != null)
                {
                    changed(this);
                }
            }

            private event Action<TimeLine> _effectiveAggregationChanged;
            public event Action<TimeLine> EffectiveAggregationChanged
            {
                add { _effectiveAggregationChanged = AddHandler(value, _effectiveAggregationChanged, () => Real.EffectiveAggregationChanged += OnEffectiveAggregationChanged); }
                remove { _effectiveAggregationChanged = RemoveHandler(value, _effectiveAggregationChanged, () => Real.EffectiveAggregationChanged -= OnEffectiveAggregationChanged); }
            }
            private void OnEffectiveAggregationChanged(TimeLine sender)
            {
                var effectiveAggregationChanged = _effectiveAggregationChanged;
                if (effectiveAggregationChanged != null)
                {
                    effectiveAggregationChanged(this);
                }
            }

            /// <summary>
            /// Read straight from the real timeline on each access; nothing is cached here.
            /// </summary>
            public System.DateTime LastTime { get { return Real.LastTime; } }
        }

        public RootSymbolSearchResult RootSymbolSearch(string searchString, RootSymbolType? rootSymbolType, bool? proprietary, int criteria = 0, string selectedFolderIds = null)
        {
            // Every argument is part of the key, so the same search string with a different
            // criteria value or folder list yields a separate wrapper and a separate facet call.
            var searchKey = Tuple.Create(typeof(RootSymbolSearchResult), searchString, rootSymbolType, proprietary, criteria, selectedFolderIds);
            var result = TryGetExistingWrapper<RootSymbolSearchResultWrapper>(searchKey);
            if (result == null)
                result = TrackWrapper(new RootSymbolSearchResultWrapper(GetFacet<RootSymbolsFacet>().RootSymbolSearch(searchString, rootSymbolType, proprietary, criteria, selectedFolderIds)), searchKey);

            return result;
        }


        public LiveMap<string, Exchange> EnabledExchanges
        {
            get
            {
                // The real map object itself is the key, so the same wrapper is reused only as
                // long as the facet keeps returning the same instance; a new instance gets a new
                // wrapper.
                var real = GetFacet<PermissionedComponentsFacet>().EnabledExchanges;
                var result = TryGetExistingWrapper<LiveMapWrapper<string, Exchange>>(real);
                if (result == null)
                    result = TrackWrapper(LiveMapWrapper.Make(real), real);

                return result;
            }
        }

        public LiveMap<string, Exchange> AllExchanges
        {
            get
            {
                var real = GetFacet<PermissionedComponentsFacet>().AllExchanges;
                var result = TryGetExistingWrapper<LiveMapWrapper<string, Exchange>>(real);
                if (result == null)
                    result = TrackWrapper(LiveMapWrapper.Make(real), real);

                return result;
            }
        }

        public LiveMap<string, string> PermissionedComponents
        {
            get
            {
                // Keyed by the real map instance, as in EnabledExchanges and AllExchanges.
                var real = GetFacet<PermissionedComponentsFacet>().PermissionedComponents;
                var result = TryGetExistingWrapper<LiveMapWrapper<string, string>>(real);
                if (result == null)
                    result = TrackWrapper(Ellevo.Data.MarketConnectionWrapper.LiveMapWrapper.Make(real), real);

                return result;
            }
        }

        public ExchangesIndexer GetIndexer()
        {
            // The facet call runs on every request, even on a cache hit, because its result is
            // what forms the key.
            var real = GetFacet<PermissionedComponentsFacet>().GetIndexer();
            var result = TryGetExistingWrapper<ExchangesIndexerWrapper>(real);
            if (result == null)
                result = TrackWrapper(new ExchangesIndexerWrapper(real), real);
            return result;
        }

        public LiveMap<string, DataProvider> EnabledDataProviders
        {
            get
            {
                // Same scheme as the exchange maps: the facet result is fetched first and used as
                // the lookup key.
                var real = GetFacet<DataProvidersFacet>().EnabledDataProviders;
                var result = TryGetExistingWrapper<LiveMapWrapper<string, DataProvider>>(real);
                if (result == null)
                    result = TrackWrapper(Ellevo.Data.MarketConnectionWrapper.LiveMapWrapper.Make(real), real);
                return result;
            }
        }

        public LiveMap<string, DataProvider> AllDataProviders
        {
            get
            {
                var real = GetFacet<DataProvidersFacet>().AllDataProviders;
                var result = TryGetExistingWrapper<LiveMapWrapper<string, DataProvider>>(real);
                if (result == null)
                    result = TrackWrapper(Ellevo.Data.MarketConnectionWrapper.LiveMapWrapper.Make(real), real);
                return result;
            }
        }

        public IDataProvidersIndexer GetDataProvidersIndexer()
        {
            // Keyed by the returned indexer instance, so reuse depends on the facet returning the
            // same object.
            var real = GetFacet<DataProvidersFacet>().GetDataProvidersIndexer();
            var result = TryGetExistingWrapper<DataProvidersIndexerWrapper>(real);
            if (result == null)
                result = TrackWrapper(new DataProvidersIndexerWrapper(real), real);
            return result;
        }

        public QuoteChain GetQuoteChain(ChainUnderlierEntity symbol)
        {
            // The clone goes into the key and to the facet; without it, a caller changing its own
            // instance afterwards could change the stored key's equality and hash and leave the
            // entry unreachable.
            symbol = (ChainUnderlierEntity)symbol.Clone(); //Always clone if preserved as a key.
            var key = Tuple.Create(typeof(QuoteChain), symbol);
            var result = TryGetExistingWrapper<QuoteChainWrapper>(key);
            if (result == null)
                result = TrackWrapper(new QuoteChainWrapper(GetFacet<QuoteChainFacet>().GetQuoteChain(symbol), EffectiveHibernationLevel), key);

            return result;
        }

        /// <summary>
        /// The chat service is not tracked in _activeWrappers: a single shared instance is kept in
        /// _chatService and ref-counted directly.
        /// </summary>
        public ChatService GetChatService()
        {
            if (_chatService != null)
            {
                // A repeat call hands out the same instance with one more reference, so each
                // caller must dispose what it received.
                _chatService.IncrementRefCount();
            }
            else
            {
                var channel = GetFacet<ChatFacet>().GetChatService();
                var result = new ChatServiceWrapper(channel);
                // Clearing the field on dispose means the next call after the last reference is
                // released builds a fresh service from the facet.
                result.OnDisposedAction = () => _chatService = null;
                _chatService = result;
            }

            return _chatService;
        }
              

        public HistoryPreviewResult GetPreviewForSymbol(string symbolName)
        {
            // The bare symbol name string is the key, without a type component.
            var result = TryGetExistingWrapper<HistoryPreviewResultWrapper>(symbolName);
            if (result == null)
            {
                var real = GetFacet<HistoryPreviewFacet>().GetPreviewForSymbol(symbolName);
                result = new HistoryPreviewResultWrapper(real);
                TrackWrapper(result, symbolName);
            }
            return result;
        }

        public LiveTable GetTable(SymbolEntity symbol, System.DateTime? date, CurveVersionLabel curveVersion, bool expandMetadataToColumns, EmptyTenorsFilter? emptyTenorsFilter = null)
        {
            // Cloned before it goes into the key, for the same reason as in GetQuoteChain; the
            // clone is also the instance passed to the facet.
            symbol = symbol.Clone();
            // Date, curve version, metadata expansion and the empty-tenors filter are all part of
            // the key, so differing only in the filter, for example null against a value, gives
            // separate tables.
            var key = Tuple.Create(typeof(LiveTable), symbol, date, curveVersion, expandMetadataToColumns, emptyTenorsFilter);
            var result = TryGetExistingWrapper<LiveTableWrapper>(key);
            if (result == null)
                result = TrackWrapper(new LiveTableWrapper(GetFacet<LiveTableFacet>().GetTable(symbol, date, curveVersion, expandMetadataToColumns, emptyTenorsFilter)), key);

            return result;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // This check runs before the disposed flag, so calling Dispose from another thread
            // throws even when the object was already disposed.
            VerifyThread();

            if (!_disposed)
            {
                // Set first so that a second call, including one re-entered during the teardown
                // below, does nothing.
                _disposed = true;

                // A snapshot array is iterated because each ForceDispose runs the OnDisposedAction
                // set in TrackWrapper, which removes that entry from _activeWrappers; enumerating
                // the live dictionary while it shrinks would throw.
                foreach (var wrapper in _activeWrappers.Values.ToArray())
                {
                    wrapper.ForceDispose();
                }

                // Clears any entries the disposal callbacks did not remove themselves.
                _activeWrappers.Clear();

                // These trees and lists are held in fields, not in _activeWrappers, so they need
                // their own forced disposal; null fields are skipped.
                ForceDisposeWrapper(ref _symbolTreeRoot);
                ForceDisposeWrapper(ref _curveTreeRoot);
                ForceDisposeWrapper(ref _curveSeriesTreeRoot);
                ForceDisposeWrapper(ref _localCurvesTreeRoot);
                ForceDisposeWrapper(ref _localSymbolsTreeRoot);
                ForceDisposeWrapper(ref _userDefinedSymbolsTreeRoot);
                ForceDisposeWrapper(ref _optionChainModels);
                ForceDisposeWrapper(ref _userDefinedSymbols);
                ForceDisposeWrapper(ref _supportedExchangeRateSources);
                ForceDisposeWrapper(ref _priceAlerts);
                ForceDisposeWrapper(ref _rootSymbols);
                ForceDisposeWrapper(ref _newsSources);
                ForceDisposeWrapper(ref _fixedPageNewsTree);
                ForceDisposeWrapper(ref _chatService);


                // Dropping this object's own subscribers before unhooking from the real facets
                // stops anything further from being raised to them.
                _credentialsNeeded = null;
                _credentialsSet = null;

                // Unsubscribing removes the real connection's references to this wrapper's
                // handlers, so the connection no longer keeps this object reachable through its
                // events.
                var credentialsFacet = _connection.AsFacet<CredentialsFacet>();
                if (credentialsFacet != null)
                {
                    credentialsFacet.CredentialsNeeded -= OnRealCredentialsNeeded;
                    credentialsFacet.CredentialsSet -= OnRealCredentialsSet;
                }

                _statusChanged = null;

                var statusFacet = _connection.AsFacet<StatusFacet>();
                if (statusFacet != null)
                {
                    statusFacet.StatusChanged -= OnRealStatusChanged;
                }
                GC.SuppressFinalize(this);
            }
        }


        #endregion

        #region Calendars

        /// <summary>
        /// When the connection has no calendars facet, an error result with an empty array is
        /// returned; it is not tracked, so every call without the facet builds a new one.
        /// </summary>
        public SynchronizedResult<ReadOnlyArray<CalendarInfo>> GetCalendars()
        {
            var calendarsFacet = _connection.AsFacet<CalendarsFacet>();
            if (calendarsFacet != null)
            {
                // Stored under the shared __calendarsKey, so all callers share one wrapper while
                // any of them holds it.
                var ret = TryGetExistingWrapper<SyncResultWrapper<ReadOnlyArray<CalendarInfo>>>(__calendarsKey);
                if (ret == null)
                    ret = TrackWrapper(new SyncResultWrapper<ReadOnlyArray<CalendarInfo>>(calendarsFacet.GetCalendars()), __calendarsKey);

                return ret;
            }
            else
            {
                return SynchronizedResultHelpers.MakeStatic(SynchronizationStatus.Error, __calendarsFacetUnavailableStr, (int?)null, EmptyReadOnlyArray<CalendarInfo>.Instance);
            }
        }

        public SynchronizedResult<ReadOnlyArray<CalendarInfo>> GetRolloverCalendars()
        {
            var calendarsFacet = _connection.AsFacet<CalendarsFacet>();
            if (calendarsFacet != null)
            {
                // Uses its own key, __rolloverCalendarsKey, so rollover calendars and regular
                // calendars are cached separately.
                var ret = TryGetExistingWrapper<SyncResultWrapper<ReadOnlyArray<CalendarInfo>>>(__rolloverCalendarsKey);
                if (ret == null)
                    ret = TrackWrapper(new SyncResultWrapper<ReadOnlyArray<CalendarInfo>>(calendarsFacet.GetRolloverCalendars()), __rolloverCalendarsKey);

                return ret;
            }
            else
            {
                return SynchronizedResultHelpers.MakeStatic(SynchronizationStatus.Error, __calendarsFacetUnavailableStr, (int?)null, EmptyReadOnlyArray<CalendarInfo>.Instance);
            }
        }

        public CalendarDaysResult GetCalendarDays(CalendarEntity calendarSymbol, QuadeRex.Date startDate, QuadeRex.Date endDate)
        {
            var calendarsFacet = _connection.AsFacet<CalendarsFacet>();
            if (calendarsFacet != null)
            {
                // Keyed by the calendar and both dates; a query over a different range gets its
                // own wrapper.
                var key = Tuple.Create(typeof(CalendarDaysResult), calendarSymbol, startDate, endDate);
                var ret = TryGetExistingWrapper<CalendarDaysResultWrapper>(key);
                if (ret == null)
                    ret = TrackWrapper(new CalendarDaysResultWrapper(calendarsFacet.GetCalendarDays(calendarSymbol, startDate, endDate)), key);

                return ret;
            }
            // Without the facet, a dummy result built from the same arguments is returned and not
            // tracked.
            return new CalendarDaysResultDummy(calendarSymbol, startDate, endDate);
        }

        #endregion

        public GeospatialTree GetGeospatialTree()
        {
            // A fixed string key, so at most one geospatial tree wrapper is tracked at a time.
            const string key = "Geospatial";
            var result = TryGetExistingWrapper<GeoTreeWrapper>(key);
            if (result == null)
            {
                var real = GetFacet<GeospatialFacet>().GetGeospatialTree();
                result = new GeoTreeWrapper(real);
                // The return value of TrackWrapper is not needed here because it is the same
                // instance as result.
                TrackWrapper(result, key);
            }
            return result;
        }

        public LiveList<GeospatialSymbol> GetGeospatialSymbols(GeospatialQuery geoQuery)
        {
            // The key uses only the source name and the options, not the whole query; for example
            // SourceName "S" with Options ["a","b"] gives "S-a|b", while null options, or options
            // that join to an empty string, give just "S".
            var sourceJoinedOptions = geoQuery.SourceName;
            if (geoQuery.Options != null)
            {
                var options = string.Join("|", geoQuery.Options);
                if (!string.IsNullOrEmpty(options))
                {
                    sourceJoinedOptions = sourceJoinedOptions + "-" + options;
                }
            }
            var key = Tuple.Create(typeof(LiveList<GeospatialSymbol>), sourceJoinedOptions);
            var result = TryGetExistingWrapper<LiveListWrapper<GeospatialSymbol>>(key);
            if (result == null)
                result = TrackWrapper(LiveListWrapper.Make(GetFacet<GeospatialFacet>().GetGeospatialSymbols(geoQuery)), key);

            return result;
        }

        /// <summary>
        /// Compares the calling thread's managed id with _threadId and throws
        /// InvalidOperationException on a mismatch; every tracked lookup and registration goes
        /// through it.
        /// </summary>
        private void VerifyThread()
        {
            var currentThreadId = Thread.CurrentThread.ManagedThreadId;
            if (currentThreadId != _threadId)
                throw new InvalidOperationException("Using MarketConnectionWrapper from invalid thread.");
        }

        /// <summary>
        /// Kept in a static field so the method group is turned into a delegate once, not on every
        /// use.
        /// </summary>
        private static readonly Func<SymbolTreeBranch, SymbolTreeBranchWrapper, SymbolTreeBranchWrapper> __branchWrapper = GetAppropriateBranchWrapper;

        /// <summary>
        /// Picks the wrapper class in two steps: first by whether the branch implements
        /// IRefreshable, then by its concrete type. For example, a LocalSymbolTreeBranch that is
        /// IRefreshable gets a RefreshableLocalSymbolsTreeBranchWrapper, and one that is not gets a
        /// LocalSymbolsTreeBranchWrapper.
        /// </summary>
        private static SymbolTreeBranchWrapper GetAppropriateBranchWrapper(SymbolTreeBranch branch, SymbolTreeBranchWrapper parent)
        {
            if (branch == null) throw new ArgumentNullException(nameof(branch));

            if (branch is IRefreshable)
            {
                // The switch uses the first case that matches, so the specific branch types are
                // tested before the default, which covers every other branch.
                switch (branch)
                {
                    case UserDefinedFormulaSymbolTreeBranch udfSymbolTreeBranch: return new RefreshableUdfSymbolTreeBranchWrapper(udfSymbolTreeBranch, parent);
                    case LocalSymbolTreeBranch localSymbolTreeBranch: return new RefreshableLocalSymbolsTreeBranchWrapper(localSymbolTreeBranch, parent);
                    case DataHubSymbolTreeBranch dataHubSymbolTreeBranch: return new RefreshableDataHubSymbolTreeBranchWrapper(dataHubSymbolTreeBranch, parent);
                    default: return new RefreshableSymbolTreeBranchWrapper(branch, parent);
                }
            }
            else
            {
                switch (branch)
                {
                    case UserDefinedFormulaSymbolTreeBranch udfSymbolTreeBranch: return new UdfSymbolTreeBranchWrapper(udfSymbolTreeBranch, parent);
                    case LocalSymbolTreeBranch localSymbolTreeBranch: return new LocalSymbolsTreeBranchWrapper(localSymbolTreeBranch, parent);
                    case DataHubSymbolTreeBranch dataHubSymbolTreeBranch: return new DataHubSymbolTreeBranchWrapper(dataHubSymbolTreeBranch, parent);
                    default: return new RegularSymbolBranchWrapper(branch, parent);
                }
            }
        }

        /// <summary>
        /// Cached delegate for leaf wrapping, like __branchWrapper.
        /// </summary>
        private static readonly Func<SymbolTreeLeaf, ISymbolTreeLeafWrapper> __leafWrapper = GetAppropriateLeafWrapper;
        private static ISymbolTreeLeafWrapper GetAppropriateLeafWrapper(SymbolTreeLeaf leaf)
        {
            if (leaf != null)
            {
                // Cases are tested top to bottom and the first type match wins; a leaf of any type
                // not listed throws, with its runtime type name in the message.
                switch (leaf)
                {
                    case UserDefinedFormulaSymbolTreeLeaf udfLeaf:
                        return new UserDefinedFormulaSymbolTreeLeafWrapper(udfLeaf);
                    case LocalSymbolLeaf localSymbol:
                        return new LocalSymbolLeafWrapper(localSymbol);
                    case DataHubLeaf dataHubSymbol:
                        return new DataHubSymbolLeafWrapper(dataHubSymbol);
                    case MarketSymbolLeaf marketSymbol:
                        return new MarketSymbolLeafWrapper(marketSymbol);
                    case RootSymbolTreeLeaf rootSymbol:
                        return new RootSymbolTreeLeafWrapper(rootSymbol);
                    default:
                        throw new InvalidOperationException("Unknown type of SymbolTreeLeaf: " + leaf.GetType().Name);
                }
            }
            // Reached only when leaf is null.
            throw new ArgumentNullException(nameof(leaf));
        }

        #region Holidays

        public LiveList<System.DateTime> GetHolidays(string symbol)
        {
            // Keyed by the result type and the symbol string, so each symbol's holiday list is
            // wrapped once while it is held.
            var key = Tuple.Create(typeof(LiveList<System.DateTime>), symbol);
            var result = TryGetExistingWrapper<LiveListWrapper<System.DateTime>>(key);
            if (result == null)
                result = TrackWrapper(LiveListWrapper.Make(GetFacet<HolidaysFacet>().GetHolidays(symbol)), key);

            return result;
        }

        #endregion

        /// <summary>
        /// The symbol is stored in the key as passed, without cloning, and the cancellation token
        /// is not part of the key.
        /// </summary>
        public SynchronizedResult<System.Text.Json.JsonElement> GetSymbolInformation(SymbolEntity symbol, CancellationToken cancellation = default)
        {
            var key = Tuple.Create(__symbolInformationKey, symbol);
            var ret = TryGetExistingWrapper<SyncResultWrapper<System.Text.Json.JsonElement>>(key);
            if (ret == null)
                ret = TrackWrapper(new SyncResultWrapper<System.Text.Json.JsonElement>(GetFacet<SymbolPropertiesFacet>().GetSymbolInformation(symbol)), key);

            return ret;
        }

        public SynchronizedResult<System.Text.Json.JsonElement> GetSymbolInformation(SymbolEntity symbol, bool forceRefresh)
        {
            // Without a forced refresh, this defers to the cached overload.
            if (!forceRefresh)
                return GetSymbolInformation(symbol);

            var key = Tuple.Create(__symbolInformationKey, symbol);
            // A forced refresh skips the lookup and always asks the facet again; the new wrapper
            // replaces the dictionary entry under the same key, so later non-forced calls receive
            // it.
            return TrackWrapper(new SyncResultWrapper<System.Text.Json.JsonElement>(GetFacet<SymbolPropertiesFacet>().GetSymbolInformation(symbol)), key);
        }

        /// <summary>
        /// Not cached: each call goes to the facet, and a null facet gives an already completed
        /// task holding an empty sequence.
        /// </summary>
        public Task<IEnumerable<SymbolProperty>> GetSymbolProperties(SymbolEntity symbol, CancellationToken cancellation = default)
        {
            var facet = GetFacet<SymbolPropertiesFacet>();
            return facet == null ? Task.FromResult<IEnumerable<SymbolProperty>>(EmptyEnumerable<SymbolProperty>.Instance) : facet.GetSymbolProperties(symbol, cancellation);
        }

        public SynchronizedResult<VeldeliaSymbolFrequency> GetFrequency(SymbolEntity symbol, string curveDate)
        {
            // The curve date is part of the key, so the same symbol requested for two curve dates
            // gives two wrappers.
            var key = Tuple.Create(typeof(VeldeliaSymbolFrequency), symbol, curveDate);
            var result = TryGetExistingWrapper<FrequencyWrapper>(key);
            if (result == null)
            {
                var real = GetFacet<NativeFrequencyFacet>().GetFrequency(symbol, curveDate);
                result = TrackWrapper(new FrequencyWrapper(real, false), key);
            }

            return result;
        }

        /// <summary>
        /// Tries to get a wrapper based on the targeted symbol entity from the wrapper dictionary.
        /// If it is found, its ref counter is incremented and it is returned.
        /// </summary>
        /// <typeparam name="TWrapper">The generic type of the wrapper.</typeparam>
        /// <param name="key">The target key.</param>
        /// <returns>A wrapper with ref counter incremented if found, else null.</returns>
        private TWrapper TryGetExistingWrapper<TWrapper>(object key) where TWrapper : Wrapper
        {
            VerifyThread();

            Wrapper ret;
            if (_activeWrappers.TryGetValue(key, out ret))
            {
                ret.IncrementRefCount();
                return ret as TWrapper;
            }
            return default(TWrapper);
        }

        /// <summary>
        /// Keeps track a wrapper and its symbol entity in the wrapper dictionary, so that existing wrappers and their underlying connections can be reused.
        /// </summary>
        /// <param name="wrapper">The wrapper to keep track of.</param>
        /// <param name="key">The target key.</param>
        /// <returns>The input wrapper.</returns>
        private TWrapper TrackWrapper<TWrapper>(TWrapper wrapper, object key) where TWrapper : Wrapper
        {
            VerifyThread();

            // The disposal callback captures this key, so when the wrapper is disposed it removes
            // the entry under that key.
            wrapper.OnDisposedAction = () => _activeWrappers.Remove(key);
            // Indexer assignment replaces any wrapper already stored under an equal key instead of
            // throwing.
            _activeWrappers[key] = wrapper;

            return wrapper;
        }


        /// <summary>
        /// Forces disposal regardless of outstanding references and ignores null fields.
        /// </summary>
        private static void ForceDisposeWrapper<T>(ref T wrapper) where T : Wrapper
        {
            if (wrapper != null)
            {
                wrapper.ForceDispose();
            }
        }

        /// <summary>
        /// Throws ArgumentNullException, naming the parameter only when a name is given.
        /// </summary>
        private static void CheckNotNull(object obj, string name = null)
        {
            if (obj == null)
                throw name == null ? new ArgumentNullException() : new ArgumentNullException(name);
        }

        /// <summary>
        /// Static delegate that creates a new wrapper for each article it is applied to; nothing is
        /// cached by it.
        /// </summary>
        private static readonly Func<FixedPageNewsArticle, FixedPageNewsArticleWrapper> __fixedPageNewsArticleWrapper = real => new FixedPageNewsArticleWrapper(real);
    }
}
