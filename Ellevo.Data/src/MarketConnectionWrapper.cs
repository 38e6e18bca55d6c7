/*
 * Wraps a MarketConnection and exposes its many facets through this one object. Most members fetch
 * the matching facet from the wrapped connection with GetFacet and forward the call. Results that
 * stay live, such as time series, live lists, synchronized results and search results, are wrapped
 * and tracked under a key, and an existing wrapper for that key is reused when one is returned.
 * Symbol tree roots and a few live lists are cached lazily in fields, and each one's
 * OnDisposedAction clears its field. Hibernation level changes are pushed to every tracked wrapper
 * that accepts a level. Subscriptions to the wrapped facet's events are attached through its first
 * local handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using System.Runtime.CompilerServices;
using QuadeRex.Authentication;
using System.Threading.Tasks;
using System.Security.Claims;

namespace Ellevo.Data
{
    public partial class MarketConnectionWrapper : MarketConnection, IDisposable, WrappableMarketConnection, HibernatableMarketConnection,
        TimeSeriesFacet, SymbolTreeFacet, SymbolSearchFacet, CredentialsFacet, CredentialsProviderFacet,
        ChangePasswordFacet, AuthTokenProviderFacet, IdentityProviderFacet, UnitFacet, OptionChainModelFacet, ProductIdFacet,
        UserDefinedSymbolsFacet, LiveExchangeRateSourceListFacet, CurveFacet, ServerConnectionFacet, StatusFacet, QuoteFacet, DynamicQuoteFacet,
        QuoteChainFacet, NewsFacet, PriceFormatFacet, OptionAnalyticsFacet, OptionChainAnalyticsFacet, SymbolChainFacet, RootSymbolsFacet, AlertsFacet,
        PermissionedComponentsFacet, ExchangesFacet, DataProvidersFacet, VolumeAtPriceFacet, LocalSymbolsFacet,
        UploadPriceFacet, ChatFacet, HolidaysFacet, HistoryPreviewFacet, LiveTableFacet, SymbolPropertiesFacet, CalendarsFacet, GeospatialFacet,
        DataHubSymbolsFacet, DataHubChainFacet, DataHubMetadataFacet, FieldSetFacet, NativeFrequencyFacet
    {
        private readonly MarketConnection _connection;
        /// <summary>
        /// Tracked wrappers, keyed by tuples of request arguments or by per-instance sentinel
        /// objects; OnHibernationLevelChanged walks its values.
        /// </summary>
        private readonly Dictionary<object, Wrapper> _activeWrappers;
        /// <summary>
        /// Fixed at construction; when false, EffectiveHibernationLevel is always None and level
        /// changes are not pushed to wrappers.
        /// </summary>
        private readonly Boolean _isHibernationAllowed;
        private bool _disposed;
        /// <summary>
        /// Stored level as set through HibernatableMarketConnection.Level, kept even while
        /// hibernation is not allowed.
        /// </summary>
        private MarketConnectionHibernationLevel _hibernationLevel;
        /// <summary>
        /// Lazily created root; the OnDisposedAction set on creation resets it to null so the next
        /// read builds a new one.
        /// </summary>
        private SymbolTreeBranchWrapper _symbolTreeRoot;
        private SymbolTreeBranchWrapper _curveTreeRoot;
        private SymbolTreeBranchWrapper _curveSeriesTreeRoot;
        private SymbolTreeBranchWrapper _localCurvesTreeRoot;
        private SymbolTreeBranchWrapper _localSymbolsTreeRoot;
        private SymbolTreeBranchWrapper _dataHubSymbolsTreeRoot;
        private UdfSymbolTreeBranchWrapper _userDefinedSymbolsTreeRoot;
        private SymbolTreeBranchWrapper _userDefinedSymbolsSubTreeRoot;
        private SymbolTreeBranchWrapper _userDefinedCurvesSubTreeRoot;
        private LiveListWrapper<OptionChainModel> _optionChainModels;
        private LiveUserDefinedSymbolsListWrapper _userDefinedSymbols;
        private LiveListWrapper<ExchangeRateSource> _supportedExchangeRateSources;
        private LiveListWrapper<PriceAlert> _priceAlerts;
        private LiveRootSymbolsWrapper _rootSymbols;
        private NewsSourcesWrapper _newsSources;
        private FixedPageNewsTreeWrapper _fixedPageNewsTree;
        private ChatServiceWrapper _chatService;
        /// <summary>
        /// Assigned from a shared counter with Interlocked.Increment, so concurrently constructed
        /// instances still get distinct ids.
        /// </summary>
        private int _instanceId;
        /// <summary>
        /// Managed thread id of the thread that ran the constructor.
        /// </summary>
        private readonly int _threadId;
        private const string __calendarsFacetUnavailableStr = "Calendars facet is not supported by the data source.";

        /// <summary>
        /// Local backing events; the public event accessors below add and remove handlers here and
        /// decide when to hook the wrapped facet's own event.
        /// </summary>
        private event Action<string, string> _credentialsNeeded;
        private event Action<string> _credentialsSet;
        private event PasswordExpiredEventHandler _passwordExpired;
        private event AccessTokenRefreshedEventHandler _accessTokenRefreshed;
        private event Action<ReconnectReason> _statusChanged;
        private event Action<String, Boolean> _environmentChanged;

        /// <summary>
        /// Identity-only keys: a new object equals only itself, so each can mark one tracked entry
        /// for this instance.
        /// </summary>
        private readonly object __calendarsKey = new object();
        private readonly object __rolloverCalendarsKey = new object();

        public MarketConnectionWrapper(MarketConnection connection, Boolean isHibernationAllowed)
        {
            CheckNotNull(connection, "connection");

            // Environment changes reported by the wrapped connection's StatusFacet are routed to
            // DisposeSymboltree from construction onward.
            _connection = connection;
            _connection.AsFacet<StatusFacet>().EnvironmentChanged += DisposeSymboltree;
            _activeWrappers = new Dictionary<object, Wrapper>();
            _isHibernationAllowed = isHibernationAllowed;
            // Increment and read happen as one atomic step, so two threads creating wrappers at
            // once cannot receive the same id.
            _instanceId = Interlocked.Increment(ref __instanceCounter);
            _threadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Returns this wrapper only when both checks pass: T must be a type this class can be cast
        /// to, and the wrapped connection must return a non-null T. For example
        /// AsFacet&lt;NewsFacet&gt;() returns this when the inner connection supports news, and
        /// null otherwise; a facet type this class does not implement yields null even if the inner
        /// connection supports it.
        /// </summary>
        public T AsFacet<T>() where T : class, MarketConnection
        {
            if (typeof(T).IsAssignableFrom(typeof(MarketConnectionWrapper)))
            {
                // Uses the inner AsFacet, unlike GetFacet, which uses AsFacetSafe.
                if (_connection.AsFacet<T>() != null)
                {
                    return (T)(MarketConnection)this;
                }
            }

            return null;
        }

        /// <summary>
        /// Every forwarding member goes through here, so a facet the wrapped connection lacks
        /// surfaces as NotSupportedException naming the facet type instead of a null dereference.
        /// </summary>
        private T GetFacet<T>() where T : class, MarketConnection
        {
            var resultConnection = _connection.AsFacetSafe<T>();
            if (resultConnection == null)
            {
                throw new NotSupportedException("Wrapped MarketConnection does not support " + typeof(T).Name);
            }

            return resultConnection;
        }

        /// <summary>
        /// Reports the wrapped connection's state, not the _disposed field of this wrapper.
        /// </summary>
        public bool IsDisposed
        {
            get { return _connection.IsDisposed; }
        }

        /// <summary>
        /// The new wrapper comes from the wrapped connection, so it does not share this instance's
        /// tracked wrappers or cached roots.
        /// </summary>
        public MarketConnection GetDisposableWrapper(Boolean isHibernationAllowed)
        {
            return _connection.TryGetDisposableWrapper(isHibernationAllowed);
        }

        Boolean HibernatableMarketConnection.IsAllowed => _isHibernationAllowed;

        MarketConnectionHibernationLevel HibernatableMarketConnection.Level
        {
            get => _hibernationLevel;
            set
            {
                // Setting the same level again does nothing; the old value is captured before
                // assignment so the change handler receives both levels.
                if (value != _hibernationLevel)
                {
                    MarketConnectionHibernationLevel oldValue = _hibernationLevel;
                    _hibernationLevel = value;
                    OnHibernationLevelChanged(oldValue, _hibernationLevel);
                }
            }
        }

        private MarketConnectionHibernationLevel EffectiveHibernationLevel
        {
            get
            {
                if (!_isHibernationAllowed) { return MarketConnectionHibernationLevel.None; }
                return _hibernationLevel;
            }
        }

        /// <summary>
        /// Pushes the effective level to each tracked wrapper implementing WithHibernationLevel.
        /// The values are copied to an array first, so a wrapper that changes _activeWrappers from
        /// its setter cannot break the loop's enumeration of the dictionary.
        /// </summary>
        protected virtual void OnHibernationLevelChanged(MarketConnectionHibernationLevel oldValue, MarketConnectionHibernationLevel newValue)
        {
            if (!_isHibernationAllowed) { return; }

            MarketConnectionHibernationLevel effectiveLevel = EffectiveHibernationLevel;
            WithHibernationLevel[] tsWrappersWithHibernationLevel = _activeWrappers.Values.OfType<WithHibernationLevel>().ToArray();
            foreach (WithHibernationLevel wrapper in tsWrappersWithHibernationLevel)
            {
                wrapper.HibernationLevel = effectiveLevel;
            }
        }

        public TimeSeries GetTimeSeries(SymbolEntity symbol, Aggregation aggregation)
        {
            // The clone is used both in the key and in the inner call, so later changes the caller
            // makes to its own symbol cannot alter the stored key.
            symbol = symbol.Clone();
            // typeof(TimeSeries) in the key separates these entries from other tuples that could
            // carry the same symbol, such as volume-at-price keys.
            var key = Tuple.Create(typeof(TimeSeries), symbol, aggregation);
            var result = TryGetExistingWrapper<TimeSeriesWrapperImpl>(key);
            if (result == null)
            {
                // A new wrapper starts at the current effective level, so it matches wrappers
                // already updated by OnHibernationLevelChanged.
                result = TrackWrapper<TimeSeriesWrapperImpl>(
                    TimeSeriesWrapperImpl.Make(
                    GetFacet<TimeSeriesFacet>().GetTimeSeries(symbol, aggregation),
                    EffectiveHibernationLevel),
                    key
                    );
            }
            return result;
        }

        public FieldSet GetFieldSet(FieldSetKey fieldSetKey)
        {
            // One FieldSetWrapper per FieldSetKey while it is tracked; the serialization members
            // below forward without wrapping.
            var key = Tuple.Create(typeof(FieldSet), fieldSetKey);
            var result = TryGetExistingWrapper<FieldSetWrapper>(key);
            if (result == null)
            {
                FieldSet fs = GetFacet<FieldSetFacet>().GetFieldSet(fieldSetKey);
                result = TrackWrapper(new FieldSetWrapper(fs), key);
            }
            return result;
        }

        public string SerializeFieldSetId(FieldSetId fieldSetId)
        {
            return GetFacet<FieldSetFacet>().SerializeFieldSetId(fieldSetId);
        }

        public bool TryDeserializeFieldSetId(string s, out FieldSetId fieldSetId)
        {
            return GetFacet<FieldSetFacet>().TryDeserializeFieldSetId(s, out fieldSetId);
        }

        public FieldSetId GetFieldSetId(MarketSymbol marketSymbol)
        {
            return GetFacet<FieldSetFacet>().GetFieldSetId(marketSymbol);
        }

        /// <summary>
        /// Works like GetTimeSeries, but the key carries typeof(TimeSeriesWrapperImpl) and an Int32
        /// interval, so a volume-at-price series and an aggregated series for the same symbol get
        /// separate entries.
        /// </summary>
        public TimeSeries GetVolumeAtPrice(SymbolEntity symbol, Int32 interval)
        {
            var symbolClone = symbol.Clone();
            var key = Tuple.Create(typeof(TimeSeriesWrapperImpl), symbolClone, interval);
            var result = TryGetExistingWrapper<TimeSeriesWrapperImpl>(key);
            if (result == null)
            {
                result = TrackWrapper(
                    TimeSeriesWrapperImpl.Make(
                    GetFacet<VolumeAtPriceFacet>().GetVolumeAtPrice(symbolClone, interval),
                    EffectiveHibernationLevel),
                    key
                );
            }
            return result;
        }

        /// <summary>
        /// Built on first read from the facet's root, with null passed as the second argument.
        /// Disposing the wrapper runs OnDisposedAction, which clears the field, so a later read
        /// builds a fresh root instead of returning a disposed one.
        /// </summary>
        public SymbolTreeBranch SymbolTreeRoot
        {
            get
            {
                if (_symbolTreeRoot == null)
                {
                    var branchWrapper = GetAppropriateBranchWrapper(GetFacet<SymbolTreeFacet>().SymbolTreeRoot, null);
                    branchWrapper.OnDisposedAction = () => _symbolTreeRoot = null;
                    _symbolTreeRoot = branchWrapper;
                }

                return _symbolTreeRoot;
            }
        }

        public Boolean LocalSymbolsSupported => GetFacet<LocalSymbolsFacet>().LocalSymbolsSupported;

        /// <summary>
        /// Same lazy-root pattern as SymbolTreeRoot, over the LocalSymbolsFacet tree.
        /// </summary>
        public SymbolTreeBranch LocalSymbolsTreeRoot
        {
            get
            {
                if (_localSymbolsTreeRoot == null)
                {
                    var branchWrapper = GetAppropriateBranchWrapper(GetFacet<LocalSymbolsFacet>().LocalSymbolsTreeRoot, null);
                    branchWrapper.OnDisposedAction = () => _localSymbolsTreeRoot = null;
                    _localSymbolsTreeRoot = branchWrapper;
                }

                return _localSymbolsTreeRoot;
            }
        }
        /// <summary>
        /// Explicit implementations: these folder operations can only be called through a
        /// LocalSymbolsFacet reference and are forwarded without wrapping.
        /// </summary>
        LocalSymbolsOperationResult<Suid?> LocalSymbolsFacet.CreateFolder(string folderName, string description, Suid? parentFolderId) => GetFacet<LocalSymbolsFacet>().CreateFolder(folderName, description, parentFolderId);
        LocalSymbolsOperationResult<bool?> LocalSymbolsFacet.RenameFolder(Suid folderId, string newFolderName) => GetFacet<LocalSymbolsFacet>().RenameFolder(folderId, newFolderName);
        LocalSymbolsOperationResult<bool?> LocalSymbolsFacet.MoveFolder(Suid folderId, Suid? newParentFolderId) => GetFacet<LocalSymbolsFacet>().MoveFolder(folderId, newParentFolderId);
        LocalSymbolsOperationResult<bool?> LocalSymbolsFacet.DeleteFolder(Suid folderId, bool deleteAll) => GetFacet<LocalSymbolsFacet>().DeleteFolder(folderId, deleteAll);

        public LocalSymbolsOperationResult<bool?> CreateSymbol(MarketSymbolInfo definition, Suid? parentFolderId = null) => GetFacet<LocalSymbolsFacet>().CreateSymbol(definition, parentFolderId);
        public LocalSymbolsOperationResult<bool?> ModifySymbol(MarketSymbolInfo definition) => GetFacet<LocalSymbolsFacet>().ModifySymbol(definition);
        public LocalSymbolsOperationResult<bool?> RenameSymbol(string symbolName, string newSymbolName) => GetFacet<LocalSymbolsFacet>().RenameSymbol(symbolName, newSymbolName);
        public LocalSymbolsOperationResult<bool?> MoveSymbol(string symbolName, Suid? newParentFolderId = null) => GetFacet<LocalSymbolsFacet>().MoveSymbol(symbolName, newParentFolderId);
        public LocalSymbolsOperationResult<bool?> DeleteSymbol(string symbolName, bool deleteAll) => GetFacet<LocalSymbolsFacet>().DeleteSymbol(symbolName, deleteAll);
        public LocalSymbolsOperationResult<LocalSymbolsAccessPermission[]> GetFolderPermissions(Suid folderId) => GetFacet<LocalSymbolsFacet>().GetFolderPermissions(folderId);
        public LocalSymbolsOperationResult<bool?> SetFolderPermission(Suid folderId, LocalSymbolsAccessPermission permission) => GetFacet<LocalSymbolsFacet>().SetFolderPermission(folderId, permission);
        public LocalSymbolsOperationResult<bool?> RemoveFolderPermission(Suid folderId, string group) => GetFacet<LocalSymbolsFacet>().RemoveFolderPermission(folderId, group);

        /// <summary>
        /// Tracked under a new object() that no later call can match, so every call gets its own
        /// wrapper and none are shared.
        /// </summary>
        public DisposableLiveList<String> GetLocalSymbolTreePath(String symbolName)
        {
            var result = GetFacet<LocalSymbolsFacet>().GetLocalSymbolTreePath(symbolName);

            var wrapper = LiveListWrapper.Make(result);
            return TrackWrapper<LiveListWrapper<String>>(wrapper, new object());
        }

        private readonly object __isDataHubEnabled = new object();
        /// <summary>
        /// One synchronized result per instance, stored under the __isDataHubEnabled sentinel and
        /// reused while it stays tracked.
        /// </summary>
        public SynchronizedResult<Boolean> IsDataHubEnabled
        {
            get
            {
                var result = TryGetExistingWrapper<SyncResultWrapper<Boolean>>(__isDataHubEnabled);
                if (result == null) { result = TrackWrapper(new SyncResultWrapper<Boolean>(GetFacet<DataHubSymbolsFacet>().IsDataHubEnabled), __isDataHubEnabled); }
                return result;
            }
        }

        /// <summary>
        /// Same lazy-root pattern, over the DataHub symbols tree.
        /// </summary>
        public SymbolTreeBranch DataHubSymbolsTreeRoot
        {
            get
            {
                if (_dataHubSymbolsTreeRoot == null)
                {
                    var branchWrapper = GetAppropriateBranchWrapper(GetFacet<DataHubSymbolsFacet>().DataHubSymbolsTreeRoot, null);
                    branchWrapper.OnDisposedAction = () => _dataHubSymbolsTreeRoot = null;
                    _dataHubSymbolsTreeRoot = branchWrapper;
                }

                return _dataHubSymbolsTreeRoot;
            }
        }

        /// <summary>
        /// Like GetLocalSymbolTreePath, each call gets a wrapper under a fresh key, so repeated
        /// searches are never shared.
        /// </summary>
        public DisposableLiveList<String> GetDataHubSymbolTreePath(String searchText)
        {
            var result = GetFacet<DataHubSymbolsFacet>().GetDataHubSymbolTreePath(searchText);

            var wrapper = LiveListWrapper.Make(result);
            return TrackWrapper<LiveListWrapper<String>>(wrapper, new object());
        }

        private readonly object __userDataSourcesKey = new object();
        /// <summary>
        /// The list of user data sources is fetched once and reused through its sentinel key while
        /// that wrapper stays tracked.
        /// </summary>
        public SynchronizedResult<ReadOnlyArray<UserDataSource>> GetUserDataSources()
        {
            var result = TryGetExistingWrapper<SyncResultWrapper<ReadOnlyArray<UserDataSource>>>(__userDataSourcesKey);
            if (result == null) { result = TrackWrapper(new SyncResultWrapper<ReadOnlyArray<UserDataSource>>(GetFacet<DataHubSymbolsFacet>().GetUserDataSources()), __userDataSourcesKey); }
            return result;
        }

        private readonly object __cdhSymbolCategoriesSourcesKey = new object();
        public SynchronizedResult<IEnumerable<CdhSymbolCategory>> GetSymbolCategories()
        {
            var result = TryGetExistingWrapper<SyncResultWrapper<IEnumerable<CdhSymbolCategory>>>(__cdhSymbolCategoriesSourcesKey);
            if (result == null) { result = TrackWrapper(new SyncResultWrapper<IEnumerable<CdhSymbolCategory>>(GetFacet<DataHubSymbolsFacet>().GetSymbolCategories()), __cdhSymbolCategoriesSourcesKey); }
            return result;
        }

        /// <summary>
        /// Passed through untracked; the caller owns the returned task.
        /// </summary>
        public Task CreateSymbolAsync(NewCdhSymbolData symbolData)
        {
            return GetFacet<DataHubSymbolsFacet>().CreateSymbolAsync(symbolData);
        }

        public SynchronizedResult<String> GetDataHubBaseUrl(String brandingId)
        {
            // brandingId is part of the key, so each branding gets its own tracked result.
            var key = Tuple.Create(typeof(DataHubMetadataFacet), "DataHubBaseUrl", brandingId);
            var result = TryGetExistingWrapper<SyncResultWrapper<String>>(key);
            if (result == null)
            {
                SynchronizedResult<String> res = GetFacet<DataHubMetadataFacet>().GetDataHubBaseUrl(brandingId);
                result = TrackWrapper(new SyncResultWrapper<String>(res), key);
            }
            return result;
        }

        public Boolean UploadPriceSupported => GetFacet<UploadPriceFacet>().UploadPriceSupported;

        public UploadPriceResult UploadPrice(String symbol, DateTime date, Double open, Double high, Double low, Double close, Int64 volume, Int64 openInterest) =>
            GetFacet<UploadPriceFacet>().UploadPrice(symbol, date, open, high, low, close, volume, openInterest);

        public UploadPriceResult UploadPrice(String symbol, DateTime date, Double close) => GetFacet<UploadPriceFacet>().UploadPrice(symbol, date, close);

        public SymbolSearchResult SmartSymbolSearch(String searchString, Int32 criteria = 0, String searchRootFolder = null)
        {
            // The Smart marker plus every argument forms the key; differing in any one of them,
            // for example criteria 0 versus 1, yields a separate search wrapper.
            var key = Tuple.Create(typeof(SymbolSearchResult), searchString, criteria, searchRootFolder, SymbolSearchType.Smart);
            var result = TryGetExistingWrapper<SymbolSearchResultWrapper>(key);
            if (result == null)
            {
                SymbolSearchResult res = GetFacet<SymbolSearchFacet>().SmartSymbolSearch(searchString, criteria, searchRootFolder);
                result = TrackWrapper(new SymbolSearchResultWrapper(res), key);
            }

            return result;
        }

        public SynchronizedResult<MarketSymbol> ExactSymbolSearch(String searchString)
        {
            // Null or empty input returns a new error result at once: the facet is not called and
            // nothing is tracked.
            if (String.IsNullOrEmpty(searchString))
            {
                return new StaticSynchronizedResult<MarketSymbol>(SynchronizationStatus.Error, "No valid search string was provided.", null, null);
            }

            // The key pairs a marker object with the search text, keeping exact-search entries
            // apart from other string-keyed tuples.
            var key = Tuple.Create(__exactSymbolSearchSingleMarker, searchString);
            var result = TryGetExistingWrapper<SyncResultWrapper<MarketSymbol>>(key);
            if (result == null)
            {
                SynchronizedResult<MarketSymbol> res = GetFacet<SymbolSearchFacet>().ExactSymbolSearch(searchString);
                result = TrackWrapper(new SyncResultWrapper<MarketSymbol>(res), key);
            }
            return result;
        }

        public SymbolTreePathQueryResult GetSymbolTreePath(string symbolName)
        {
            // Trimming before building the key makes " ABC " and "ABC" share one entry; a null
            // name throws NullReferenceException here.
            symbolName = symbolName.Trim();
            var key = Tuple.Create(typeof(SymbolTreePathQueryResult), symbolName);
            var result = TryGetExistingWrapper<SymbolTreePathQueryResultWrapper>(key);
            if (result == null)
            {
                SymbolTreePathQueryResult res = GetFacet<SymbolSearchFacet>().GetSymbolTreePath(symbolName);
                result = TrackWrapper(new SymbolTreePathQueryResultWrapper(res), key);
            }
            return result;
        }

        public string CurrentUsername => GetFacet<ChangePasswordFacet>().CurrentUsername;

        public IEnumerable<Claim> IdentityClaims => GetFacet<IdentityProviderFacet>().IdentityClaims;

        public string ImpersonatedAs => GetFacet<IdentityProviderFacet>().ImpersonatedAs;

        public AuthData GetAuthData()
        {
            return GetFacet<CredentialsProviderFacet>().GetAuthData();
        }

        public SynchronizedResult<string> GetAuthenticationToken()
        {
            // The key holds only constants, so this instance keeps at most one tracked token
            // result at a time.
            var key = Tuple.Create(typeof(AuthTokenProviderFacet), "AuthenticationToken");
            var result = TryGetExistingWrapper<SyncResultWrapper<string>>(key);
            if (result == null)
            {
                var syncResult = GetFacet<AuthTokenProviderFacet>().GetAuthenticationToken();
                result = TrackWrapper(new SyncResultWrapper<string>(syncResult), key);
            }
            return result;
        }

        public SynchronizedResult<string> GetPublicKey()
        {
            // Same single-entry scheme as GetAuthenticationToken, with its own constant key.
            var key = Tuple.Create(typeof(AuthTokenProviderFacet), "PublicKey");
            var result = TryGetExistingWrapper<SyncResultWrapper<string>>(key);
            if (result == null)
            {
                var syncResult = GetFacet<AuthTokenProviderFacet>().GetPublicKey();
                result = TrackWrapper(new SyncResultWrapper<string>(syncResult), key);
            }
            return result;
        }

        /// <summary>
        /// Explicit and obsolete; reachable only through a CredentialsFacet reference.
        /// </summary>
        [Obsolete("This method is insecure. Use SetAuthData method instead.")]
        void CredentialsFacet.SetCredentials(string service, string username, string password)
        {
            GetFacet<CredentialsFacet>().SetCredentials(service, username, password);
        }

        [Obsolete("This method is obsolete. Use SetAuthData method instead.")]
        void CredentialsFacet.SetCredentials(string service, SecureCredentials secureCredentials)
        {
            GetFacet<CredentialsFacet>().SetCredentials(service, secureCredentials);
        }

        public void SetIdentityClaims(IEnumerable<Claim> identityClaims)
        {
            GetFacet<CredentialsFacet>().SetIdentityClaims(identityClaims);
        }

        public void SetAuthData(string service, AuthData authData)
        {
            GetFacet<CredentialsFacet>().SetAuthData(service, authData);
        }

        /// <summary>
        /// Wrapper.AddHandler and RemoveHandler return the new combined local delegate; each also
        /// receives the action that attaches or detaches OnRealCredentialsNeeded on the wrapped
        /// facet.
        /// </summary>
        public event Action<string, string> CredentialsNeeded
        {
            add
            {
                _credentialsNeeded = Wrapper.AddHandler(value, _credentialsNeeded, () => GetFacet<CredentialsFacet>().CredentialsNeeded += OnRealCredentialsNeeded);
            }
            remove
            {
                _credentialsNeeded = Wrapper.RemoveHandler(value, _credentialsNeeded, () => GetFacet<CredentialsFacet>().CredentialsNeeded -= OnRealCredentialsNeeded);
            }
        }

        /// <summary>
        /// Re-raises the wrapped facet's event to local handlers; with none left the
        /// null-conditional call does nothing.
        /// </summary>
        private void OnRealCredentialsNeeded(string arg1, string arg2)
        {
            _credentialsNeeded?.Invoke(arg1, arg2);
        }

        /// <summary>
        /// Same forwarding scheme as CredentialsNeeded, for CredentialsSet.
        /// </summary>
        public event Action<string> CredentialsSet
        {
            add
            {
                _credentialsSet = Wrapper.AddHandler(value, _credentialsSet, () => GetFacet<CredentialsFacet>().CredentialsSet += OnRealCredentialsSet);
            }
            remove
            {
                _credentialsSet = Wrapper.RemoveHandler(value, _credentialsSet, () => GetFacet<CredentialsFacet>().CredentialsSet -= OnRealCredentialsSet);
            }
        }

        private void OnRealCredentialsSet(string obj)
        {
            _credentialsSet?.Invoke(obj);
        }

        /// <summary>
        /// The wrapped facet's event is hooked only when the first local handler arrives and
        /// unhooked once the last is removed, so the inner facet holds at most one subscription
        /// from this wrapper.
        /// </summary>
        public event PasswordExpiredEventHandler PasswordExpired
        {
            add
            {
                if (_passwordExpired == null)
                {
                    GetFacet<CredentialsFacet>().PasswordExpired += OnRealPasswordExpired;
                }
                _passwordExpired += value;
            }
            remove
            {
                _passwordExpired -= value;
                // Checked after removal: the inner handler is detached only when no local handler
                // remains.
                if (_passwordExpired == null)
                {
                    GetFacet<CredentialsFacet>().PasswordExpired -= OnRealPasswordExpired;
                }
            }
        }

        /// <summary>
        /// Same first-in, last-out hooking as PasswordExpired, for token refresh notifications.
        /// </summary>
        public event AccessTokenRefreshedEventHandler AccessTokenRefreshed
        {
            add
            {
                if (_accessTokenRefreshed == null)
                {
                    GetFacet<CredentialsFacet>().AccessTokenRefreshed += OnRealAccessTokenRefreshed;
                }
                _accessTokenRefreshed += value;
            }

            remove
            {
                _accessTokenRefreshed -= value;
                if (_accessTokenRefreshed == null)
                {
                    GetFacet<CredentialsFacet>().AccessTokenRefreshed -= OnRealAccessTokenRefreshed;
                }
            }
        }

        private void OnRealPasswordExpired(ChangePasswordFacet facet, string message)
        {
            _passwordExpired?.Invoke(facet, message);
        }

        /// <summary>
        /// Forwards the refreshed AuthData unchanged to local handlers.
        /// </summary>
        private void OnRealAccessTokenRefreshed(AuthData authdata)
        {
            _accessTokenRefreshed?.Invoke(authdata);
        }

        [Obsolete("This method is insecure. Use overload that accepts SecurePassword arguments instead.")]
        public PasswordChangeResult ChangePassword(string service, string oldPassword, string newPassword)
        {
            // The inner result is wrapped but not tracked, so each call returns a new wrapper.
            var x = GetFacet<ChangePasswordFacet>().ChangePassword(service, oldPassword, newPassword);
            return new PasswordChangeResultWrapper(x);
        }

        public PasswordChangeResult ChangePassword(string service, System.Security.SecureString oldPassword, System.Security.SecureString newPassword)
        {
            var x = GetFacet<ChangePasswordFacet>().ChangePassword(service, oldPassword, newPassword);
            return new PasswordChangeResultWrapper(x);
        }

        public LiveList<Unit> GetPossibleUnitConversions(string symbol)
        {
            // One tracked live list per symbol string; a null symbol is still a valid tuple key.
            var key = Tuple.Create(typeof(LiveList<Unit>), symbol);
            var result = TryGetExistingWrapper<LiveListWrapper<Unit>>(key);
            if (result == null)
            {
                var syncResult = GetFacet<UnitFacet>().GetPossibleUnitConversions(symbol);
                result = TrackWrapper(LiveListWrapper.Make(syncResult), key);
            }

            return result;
        }

        public LiveList<OptionChainModel> SupportedOptionChainModels
        {
            get
            {
                // Built on first read and cleared by its OnDisposedAction, so a disposed list is
                // rebuilt on the next read.
                if (_optionChainModels == null)
                {
                    _optionChainModels = LiveListWrapper.Make(GetFacet<OptionChainModelFacet>().SupportedOptionChainModels);
                    _optionChainModels.OnDisposedAction = () => _optionChainModels = null;
                }

                return _optionChainModels;
            }
        }

        public void SetProductIds(IEnumerable<string> productId)
        {
            GetFacet<ProductIdFacet>().SetProductIds(productId);
        }

        public void SetUserAgent(string userAgent, string userAgentParams)
        {
            GetFacet<ProductIdFacet>().SetUserAgent(userAgent, userAgentParams);
        }

        public LiveList<UserDefinedFormulaSymbolTreeLeaf> UserDefinedSymbols
        {
            get
            {
                // Same lazy, self-clearing cache as SupportedOptionChainModels, using the
                // user-defined symbols list wrapper.
                if (_userDefinedSymbols == null)
                {
                    _userDefinedSymbols = new LiveUserDefinedSymbolsListWrapper(GetFacet<UserDefinedSymbolsFacet>().UserDefinedSymbols)
                    {
                        OnDisposedAction = () => _userDefinedSymbols = null
                    };
                }

                return _userDefinedSymbols;
            }
        }

        public UserDefinedFormulaSymbolTreeBranch UserDefinedSymbolsTreeRoot
        {
            get
            {
                if (_userDefinedSymbolsTreeRoot == null)
                {
                    // The cast assumes the facet's root maps to a UdfSymbolTreeBranchWrapper; any
                    // other wrapper type raises InvalidCastException here, and the field is not
                    // set.
                    var branchWrapper = (UdfSymbolTreeBranchWrapper)GetAppropriateBranchWrapper(GetFacet<UserDefinedSymbolsFacet>().UserDefinedSymbolsTreeRoot, null);
                    branchWrapper.OnDisposedAction = () => _userDefinedSymbolsTreeRoot = null;
                    _userDefinedSymbolsTreeRoot = branchWrapper;
                }

                return _userDefinedSymbolsTreeRoot;
            }
        }
    }
}
