using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    // The core of the connection: its state, its construction and the facet members that only touch that state.
    partial class GvIpcMarketConnection
    {
        #region Fields

        private readonly AsyncServerConnection _connection;
        private readonly IAvalancheConnection _avalancheConnection;
        private ServerSet _serverSet;
        private readonly string _symbolTreeServiceAddress;
        private NewsUrlFormatter _urlFormatter;
        private readonly Func<string> _currentUsernameGetter;
        private string _userAgent;
        private string _userAgentParams;
        private IEnumerable<string> _productIds = EmptyArray<string>.Instance;
        private IEnumerable<Claim> _identityClaims = EmptyArray<Claim>.Instance;
        private int _disposeStatus;
        private bool _connected;

        private readonly object _treeLockObject = new object();
        private readonly object _newsLockObject = new object();
        private readonly object _chatServiceLock = new object();

        private AsyncServerConnection _chatServiceConnection;
        private ChatServiceHub _chatServiceHub;

        private readonly Timer _maintenanceTimer;
        private Timer _refreshTokenTimer;

        private readonly TimedRequestCache<Tuple<SymbolEntity, Aggregation>, CountedTimeSeries> _timeSeriesTimedCache = new TimedRequestCache<Tuple<SymbolEntity, Aggregation>, CountedTimeSeries>();
        private readonly TimedRequestCache<(SymbolEntity Symbol, CurveOptions Options), CountedTimeSeries> _curvesTimedCache = new TimedRequestCache<(SymbolEntity Symbol, CurveOptions Options), CountedTimeSeries>();
        private readonly TimedRequestCache<SymbolEntity, SymbolCountedQuote> _quotesTimedCache = new TimedRequestCache<SymbolEntity, SymbolCountedQuote>();
        private readonly TimedRequestCache<SymbolEntity, CurveCountedQuote> _curveQuotesTimedCache = new TimedRequestCache<SymbolEntity, CurveCountedQuote>();
        private readonly TimedRequestCache<HistoricQuoteKey, HistoricCountedQuote> _historicQuotesTimedCache = new TimedRequestCache<HistoricQuoteKey, HistoricCountedQuote>();
        private readonly TimedRequestCache<string, OptionAnalyticsImpl> _optionAnalyticsTimedCache = new TimedRequestCache<string, OptionAnalyticsImpl>();
        private readonly TimedRequestCache<string, HistoryPreviewHolder> _historyPreviewCache = new TimedRequestCache<string, HistoryPreviewHolder>();
        private readonly TimedRequestCache<LiveTableKey, CountedLiveTable> _liveTableTimedCache = new TimedRequestCache<LiveTableKey, CountedLiveTable>();
        private readonly TimedRequestCache<(SymbolEntity symbol, string curveDate), NativeFrequencyProvider> _nativeFrequencyCache = new TimedRequestCache<(SymbolEntity symbol, string curveDate), NativeFrequencyProvider>();

        private readonly Dictionary<Tuple<SyncContextKey, string>, INewsHeaderSource> _newsStorages = new Dictionary<Tuple<SyncContextKey, string>, INewsHeaderSource>();
        private readonly Dictionary<SyncContextKey, NewsArticlesSource> _newsArticles = new Dictionary<SyncContextKey, NewsArticlesSource>();
        private readonly Dictionary<SyncContextKey, NewsArticlesSourceLive> _fixedPageArticles = new Dictionary<SyncContextKey, NewsArticlesSourceLive>();
        private NewsSourcesImp _newsSourcesSource;
        private FixedPageNewsTreeImp _fixedPageNewsTreeSource;

        private readonly Dictionary<string, ServerSymbolMetadata> _cachedSymbolMetadata = new Dictionary<string, ServerSymbolMetadata>();
        private Action<string, ServerSymbolMetadata> OnPriceFormatObtainedFunction;
        private readonly Dictionary<string, PerThreadLiveList<Unit>> _cachedSymbolUnits = new Dictionary<string, PerThreadLiveList<Unit>>();
        private long? _lastSymbolUnitsCacheUpdate;
        private readonly Dictionary<string, PerThreadLiveList<OptionGroupInfo>> _optionGroups = new Dictionary<string, PerThreadLiveList<OptionGroupInfo>>();
        private readonly Dictionary<string, PerThreadLiveList<DateTime>> _holidays = new Dictionary<string, PerThreadLiveList<DateTime>>();

        private readonly Dictionary<ChainUnderlierEntity, LiveSymbolChainSymbols> _cachedChains = new Dictionary<ChainUnderlierEntity, LiveSymbolChainSymbols>();
        private readonly Dictionary<(SymbolEntity, SyncContextKey), PerContextSymbolChainSymbolsWrapper> _perContextCachedChains = new Dictionary<(SymbolEntity, SyncContextKey), PerContextSymbolChainSymbolsWrapper>();
        private LiveRootSymbolsImpl _rootSymbols;
        private readonly Dictionary<SyncContextKey, PerContextLiveRootSymbolsWrapper> _perContextCachedRootSymbols = new Dictionary<SyncContextKey, PerContextLiveRootSymbolsWrapper>();
        private readonly Dictionary<Tuple<SyncContextKey, ChainUnderlierEntity>, CountedQuoteChain> _livingQuoteChains = new Dictionary<Tuple<SyncContextKey, ChainUnderlierEntity>, CountedQuoteChain>();
        private readonly Dictionary<Tuple<SyncContextKey, SymbolEntity, int>, CountedVolumeAtPriceSeries> _livingVolumeAtPriceSeries = new Dictionary<Tuple<SyncContextKey, SymbolEntity, int>, CountedVolumeAtPriceSeries>();
        private readonly Dictionary<SymbolEntity, DynamicQuoteHub> _dynamicQuotesCache = new Dictionary<SymbolEntity, DynamicQuoteHub>();
        private readonly DynamicQuoteHub.IFieldInfoCache _dynamicQuoteFieldInfoCache;

        private SymbolTreeNode _symbolTreeRoot;
        private CurveTreeNode _curveTreeRoot;
        private CurveTreeNode _curveSeriesTreeRoot;
        private LocalSymbolsTreeRootNode _localSymbolsTreeRoot;
        private LocalCurvesTreeRootNode _localCurvesTreeRoot;
        private DataHubSymbolTreeRootNode _dataHubSymbolsTreeRoot;
        private DataHubCurvesTreeRootNode _dataHubCurvesTreeRootNode;
        private ISymbolTreeNode _userDefinedSymbolSubtreeRoot;
        private ISymbolTreeNode _userDefinedCurveSubtreeRoot;

        private readonly Dictionary<SyncContextKey, TimeZones> _perThreadTimeZones = new Dictionary<SyncContextKey, TimeZones>();
        private readonly PerThreadLiveList<TimeZoneData> _timeZoneData;

        private readonly Dictionary<(string Name, string Namespace, bool IncludeNamespace), PerThreadLiveList<UserDefinedFormulaInfo>> _udfCache = new Dictionary<(string Name, string Namespace, bool IncludeNamespace), PerThreadLiveList<UserDefinedFormulaInfo>>();
        private readonly PerThreadLiveList<UserDefinedFormulaInfo> _curveFormulas;
        private readonly PerThreadLiveList<UserDefinedFormulaSymbolTreeLeaf> _userDefinedSymbols;
        private UdfTreeRootNode _udfTreeRoot;

        private readonly PerThreadLiveList<ExchangeRateSource> _exchangeRateSources;
        private readonly PerThreadLiveList<CurveValueType> _curveValueTypes;
        private readonly PerThreadLiveList<OptionChainModel> _optionChainModels;
        private readonly Lazy<PriceAlertsList> _priceAlertsList;
        private readonly PerThreadLiveList<PriceAlert> _priceAlerts;

        private PerThreadLiveMap<string, Exchange> _enabledExchanges;
        private PerThreadLiveMap<string, Exchange> _allExchanges;
        private PerThreadLiveMap<string, DataProvider> _dataProviders;
        private PerThreadLiveMap<string, DataProvider> _permissionedDataProviders;
        private PerThreadLiveMap<string, string> _enabledComponents;
        private ExchangesIndexerHost _exchangesIndexer;
        private DataProvidersIndexerHost _dataProvidersIndexer;

        private readonly FieldSetCache _fieldSetCache;
        private readonly HistoryViewCache _dynamicHistoryViewSpecCache;
        private readonly ExactSymbolSearchService _exactSymbolSearchService;
        private readonly CurveDatesHub _curveDatesHub;
        private readonly CalendarsCache _calendarsCache;
        private readonly CalendarsCache _rolloverCalendarsCache;
        private readonly CalendarDaysCache _calendarDaysCache;
        private readonly UserDataSourcesHub.DataSourcesCache _userDataSourcesCache;
        private readonly AuthTokenCache _authTokenCache;

        private static readonly TimeSpan MaintenancePeriod = TimeSpan.FromMinutes(1);
        private const string __defaultFieldSetIdKey = "default"; // the key of DefaultFieldSetId in saved field set ids

        #endregion

        #region Construction

        /// <summary>
        /// Creates the connection to the servers of <paramref name="serverSet"/>: the binary server (MT) and the
        /// web services (AVALANCHE), whose parallel requests share <paramref name="avalancheConnectionSemaphore"/>.
        /// Nothing is sent before credentials are set.
        /// </summary>
        public static GvIpcMarketConnection FromServerSetAndProductIds(ServerSet serverSet, AsyncSemaphore avalancheConnectionSemaphore, IEnumerable<string> productIds)
        {
            ExceptionHelpers.ThrowIfNull(serverSet, nameof(serverSet));
            var result = new GvIpcMarketConnection(serverSet, avalancheConnectionSemaphore);
            result.SetProductIds(productIds);
            return result;
        }

        private GvIpcMarketConnection(ServerSet serverSet, AsyncSemaphore avalancheConnectionSemaphore)
        {
            _serverSet = serverSet;
            var environmentId = serverSet.Environment?.Id;
            EnvironmentName = MakeEnvironmentName(serverSet, environmentId, environmentId);

            _connection = new AsyncServerConnection(serverSet.ToConnectionPointSet(AppConfig.GvIpc.ConnectionPointSet?.ConnectionPoints, environmentId));
            _symbolTreeServiceAddress = GetWebApiServerAddress(serverSet, environmentId);
            _avalancheConnection = new AvalancheConnection(_symbolTreeServiceAddress, null, null, serverSet.AvalancheConnectionLimit, environmentId, avalancheConnectionSemaphore);
            _urlFormatter = new NewsUrlFormatter(null, serverSet.NewsPageProvider ?? AppConfig.NewsPageProvider);
            _currentUsernameGetter = GetCurrentUsername;

            // The server's status comes on the creator's thread (the add-in's), as Storm's bootstrap connection takes it: the
            // creator hooks StatusChanged after setting the credentials, and a quick login was over before it listened.
            _connection.AddListener(this, SynchronizationContext.Current);
            _avalancheConnection.AddListener(this, null);

            _fieldSetCache = new FieldSetCache(this);
            _dynamicHistoryViewSpecCache = new HistoryViewCache(this);
            _dynamicQuoteFieldInfoCache = DynamicQuoteHub.CreateFieldInfoCache(this);
            _exactSymbolSearchService = new ExactSymbolSearchService(this);
            _curveDatesHub = new CurveDatesHub(_avalancheConnection);
            _calendarsCache = CalendarsCacheProvider.GetHolidayCalendarsCache(_avalancheConnection);
            _rolloverCalendarsCache = CalendarsCacheProvider.GetRolloverCalendarsCache(_avalancheConnection);
            _calendarDaysCache = new CalendarDaysCache(_avalancheConnection);
            _userDataSourcesCache = new UserDataSourcesHub.DataSourcesCache(this);
            _authTokenCache = new AuthTokenCache(this);

            _exchangeRateSources = new PerThreadLiveList<ExchangeRateSource>(LiveExchangeRateSourceList);
            _curveValueTypes = new PerThreadLiveList<CurveValueType>(CurveValueTypes);
            _optionChainModels = new PerThreadLiveList<OptionChainModel>(GetOptionAnalyticsModels);
            _curveFormulas = new PerThreadLiveList<UserDefinedFormulaInfo>(() => MarketScriptQueries.GetAllCurveFormulas(_avalancheConnection));
            _userDefinedSymbols = new PerThreadLiveList<UserDefinedFormulaSymbolTreeLeaf>(() => MarketScriptQueries.GetAllFormulas(_avalancheConnection));
            _priceAlertsList = new Lazy<PriceAlertsList>(() => new PriceAlertsList(_avalancheConnection));
            _priceAlerts = new PerThreadLiveList<PriceAlert>(() => _priceAlertsList.Value);
            _timeZoneData = new PerThreadLiveList<TimeZoneData>(() => AvalancheQueries.GetAllTimeZones(_avalancheConnection)
                .Select(row => new TimeZoneData(row.ExchangeCode, row.TimeZoneName, row.DSTShift)));

            InitUserPermissions();
            _maintenanceTimer = new Timer(OnMaintenanceTimerTick, null, MaintenancePeriod, MaintenancePeriod);
        }

        private static string MakeEnvironmentName(ServerSet serverSet, string environmentId, string environmentName)
        {
            var name = serverSet?.Name;
            return string.IsNullOrEmpty(environmentId) ? name : $"{name} ({environmentName})";
        }

        #endregion

        #region Session state

        public string ImpersonatedAs { get; private set; }

        public string CurrentUsername
        {
            get
            {
                using (var authData = _connection.GetAuthData())
                    return (authData as SecureCredentials)?.Username;
            }
        }

        public ServerSet ServerSet => _serverSet;

        // daysBack counts today: 1 answers today's bar, 2 yesterday's and today's.
        public Task<List<DailyBar>> GetDailyData(string udf, int daysBack) => GetDailyData(udf, DateTime.Today.AddDays(1 - daysBack), DateTime.Today);

        public void SwitchToEnvironment(ServerSet serverSet, ServerEnvironment? environment)
        {
            serverSet = serverSet ?? _serverSet;
            serverSet.Environment = environment;
            _serverSet = serverSet;
            SetConnectionInformation(serverSet, ImpersonatedAs);
            EnvironmentChanged?.Invoke(environment?.Id, false);
        }

        public void SetProductIds(IEnumerable<string> productIds)
        {
            _productIds = productIds?.ToArray() ?? EmptyArray<string>.Instance;
        }

        public void SetUserAgent(string userAgent, string userAgentParams)
        {
            _userAgent = userAgent;
            _userAgentParams = userAgentParams;
            _connection.SetUserAgent(userAgent, userAgentParams);
            lock (_chatServiceLock)
                _chatServiceConnection?.SetUserAgent(userAgent, userAgentParams);
        }

        private LiveCollectionProxy UserDefinedSymbolsListGetter() => _userDefinedSymbols;

        private SymbolTreeNodeBase EnsureSymbolTreeRootNode()
        {
            lock (_treeLockObject)
            {
                if (_symbolTreeRoot == null)
                {
                    var symbolTreeService = new SymbolTreeService(new AsyncSemaphore(10), Connection.GetAuthData(), ImpersonatedAs, _symbolTreeServiceAddress, _serverSet?.Environment?.Id, _avalancheConnection.BaseUris, AvalancheSettings.Default.DefaultAddress);
                    _symbolTreeRoot = new SymbolTreeNode(_avalancheConnection, this, new ThreadPoolSynchronizationContext(), _enabledExchanges, _enabledComponents,
                        IsDataHubEnabledImpl,
                        (root, isPermissioned) => new UdfTreeRootNode(root, isPermissioned, null, _currentUsernameGetter),
                        LocalSymbolsSupported ? EnsureLocalSymbolsTreeRootNode : (Func<Func<SymbolTreeNodeBase>, LocalSymbolsTreeRootNode>)null,
                        EnsureDataHubSymbolsTreeRootNode, symbolTreeService);
                }
                return _symbolTreeRoot;
            }
        }

        public SymbolTreeBranch SymbolTreeRoot
        {
            get
            {
                lock (_treeLockObject)
                    return PerThreadSymbolTreeBranch.GetAppropriate(EnsureSymbolTreeRootNode());
            }
        }

        private void InvalidateSymboltree()
        {
            lock (_treeLockObject)
            {
                _symbolTreeRoot = null;
                _curveTreeRoot = null;
                _curveSeriesTreeRoot = null;
                _localSymbolsTreeRoot = null;
                _localCurvesTreeRoot = null;
                _dataHubSymbolsTreeRoot = null;
                _dataHubCurvesTreeRootNode = null;
                _userDefinedSymbolSubtreeRoot = null;
                _userDefinedCurveSubtreeRoot = null;
                _udfTreeRoot = null;
            }
        }

        private void PurgeCaches()
        {
            _timeSeriesTimedCache.Purge();
            _curvesTimedCache.Purge();
            _quotesTimedCache.Purge();
            _curveQuotesTimedCache.Purge();
            _historicQuotesTimedCache.Purge();
            _optionAnalyticsTimedCache.Purge();
            _historyPreviewCache.Purge();
            _liveTableTimedCache.Purge();
            _nativeFrequencyCache.Purge();
            _fieldSetCache.Purge();
            _dynamicHistoryViewSpecCache.Purge();
            _exactSymbolSearchService.Purge();
            _curveDatesHub.Purge();
            _calendarsCache.Purge();
            _rolloverCalendarsCache.Purge();
            _calendarDaysCache.Purge();
            _userDataSourcesCache.Purge();
            _authTokenCache.Purge();
            lock (_cachedSymbolMetadata)
                _cachedSymbolMetadata.Clear();
        }

        #endregion

        #region CredentialsFacet

        public event Action<string, string> CredentialsNeeded;
        public event Action<string> CredentialsSet;
        public event PasswordExpiredEventHandler PasswordExpired;
        public event AccessTokenRefreshedEventHandler AccessTokenRefreshed;
        public event Action<DateTime, string> BroadcastMessage;

        [Obsolete("This method is insecure. Use SetAuthData method instead.")]
        public void SetCredentials(string service, string username, string password)
        {
            SetAuthData(service, SecureCredentials.TryMake(username, password));
        }

        [Obsolete("This method is obsolete. Use SetAuthData method instead.")]
        public void SetCredentials(string service, SecureCredentials secureCredentials)
        {
            SetAuthData(service, secureCredentials);
        }

        public void SetIdentityClaims(IEnumerable<Claim> identityClaims)
        {
            _identityClaims = identityClaims?.ToArray() ?? EmptyArray<Claim>.Instance;
        }

        public IEnumerable<Claim> IdentityClaims => _identityClaims;

        public SynchronizedResult<string> GetAuthenticationToken() => _authTokenCache.GetAuthenticationToken(SyncContextKey.Current);

        public SynchronizedResult<string> GetPublicKey() => _authTokenCache.GetPublicKey(SyncContextKey.Current);

        #endregion

        #region Permissions

        private void InitUserPermissions()
        {
            _exchangesIndexer?.Dispose();
            _dataProvidersIndexer?.Dispose();

            _enabledExchanges = new PerThreadLiveMap<string, Exchange>(
                () => AvalancheQueries.GetEnabledExchanges(_avalancheConnection).Select(row => new Exchange(row.ExchangeCode, row.ExchangeDescription)),
                exchange => exchange.Code, StringComparer.OrdinalIgnoreCase);
            _allExchanges = _enabledExchanges;
            _dataProviders = new PerThreadLiveMap<string, DataProvider>(
                () => AvalancheQueries.GetSymbolTreeDataProviders(_avalancheConnection).Select(row => new DataProvider(row.DataSource, null)),
                provider => provider.Name, StringComparer.OrdinalIgnoreCase);
            _permissionedDataProviders = _dataProviders;
            _enabledComponents = new PerThreadLiveMap<string, string>(
                () => QueryGenerators.GetPermissionedItems(_connection).Async.Select(row => row.PermissionItem),
                component => component, StringComparer.OrdinalIgnoreCase);

            _exchangesIndexer = new ExchangesIndexerHost(_allExchanges.Value, _enabledExchanges.Value);
            _dataProvidersIndexer = new DataProvidersIndexerHost(_permissionedDataProviders.Value, _dataProviders.Value);
        }

        #endregion

        #region Facet members over the caches

        public AuthData GetAuthData() => _connection.GetAuthData();

        public void SetAuthData(string service, AuthData authData)
        {
            if (service != "BraveTia")
                return;
            _connection.SetAuthData(authData, false);
            _avalancheConnection.SetAuthData(authData);
            _urlFormatter = new NewsUrlFormatter(authData, _serverSet.NewsPageProvider ?? AppConfig.NewsPageProvider);
            CredentialsSet?.Invoke(service);
        }

        private Task OnAccessTokenExpiredInternal()
        {
            // A token that ran out is handled as a login that needs new credentials.
            CredentialsNeeded?.Invoke("BraveTia", null);
            return Task.CompletedTask;
        }

        public TimeSeries GetCurve(SymbolEntity symbolEntity, CurveOptions options)
        {
            var scope = new CurveTimeSeriesScope { owner = this, symbol = GetSymbolEntityKey(symbolEntity), options = options };
            return _curvesTimedCache.GetOrAdd((scope.symbol, options), scope.CreateTimeSeries);
        }

        public SynchronizedResult<MarketSymbol> ExactSymbolSearch(string searchString)
            => _exactSymbolSearchService.Search(searchString, SyncContextKey.Current);

        public SymbolSearchResult SmartSymbolSearch(string searchString, int criteria = 0, string searchRootFolder = null)
        {
            var scope = new SymbolSearchScope { searchString = searchString, searchRootFolder = searchRootFolder };
            scope.request = AvalancheQueries.SymbolSearch(_avalancheConnection).Where(row => row.Search == scope.searchString);
            var query = new PerThreadLiveList<SymbolInfoData>(() => scope.request.Select(row => new SymbolInfoData
            {
                Symbol = row.Symbol,
                Description = row.Description,
                SecurityType = row.SecurityType,
                ExchangeCode = row.ExchangeCode,
                ExchangeCurrency = row.Currency,
                LotUnit = row.LotUnits,
                ConversionFactor = row.ConversionFactor,
                Underlier = row.Underlier,
                FidGroup = row.FidGroup,
                DataProvider = row.DataSource,
                NodeAttributes = NodeAttributeProviders.SymbolAttributes
            }));
            return new PlainSymbolSearchResult(searchString, TimeZones, query.Value, EnabledExchanges, _exactSymbolSearchService);
        }

        public SymbolTreePathQueryResult GetSymbolTreePath(string symbolName)
        {
            var scope = new SymbolNameScope { owner = this, symbolName = symbolName };
            var query = new PerThreadLiveList<SymbolTreeFolder>(() => AvalancheQueries.GetSymbolTreePath(_avalancheConnection)
                .Where(row => row.Symbol == scope.symbolName)
                .Select(row => new SymbolTreeFolder(row.Treepath.Split('/'))));
            return new SymbolTreePathQueryResultImpl(symbolName, query.Value);
        }

        public LiveList<OptionChainModel> SupportedOptionChainModels => _optionChainModels.Value;

        public LiveList<UserDefinedFormulaSymbolTreeLeaf> UserDefinedSymbols => _userDefinedSymbols.Value;

        private UdfTreeRootNode EnsureUdfTreeRootNode()
        {
            lock (_treeLockObject)
                return _udfTreeRoot ??= new UdfTreeRootNode(EnsureSymbolTreeRootNode(), _enabledComponents, null, _currentUsernameGetter);
        }

        public UserDefinedFormulaSymbolTreeBranch UserDefinedSymbolsTreeRoot
        {
            get
            {
                lock (_treeLockObject)
                    return (UserDefinedFormulaSymbolTreeBranch)PerThreadSymbolTreeBranch.GetAppropriate(EnsureUdfTreeRootNode());
            }
        }

        public SymbolTreeBranch UserDefinedSymbolsSubtreeRoot
        {
            get
            {
                lock (_treeLockObject)
                    return _userDefinedSymbolSubtreeRoot == null ? null : PerThreadSymbolTreeBranch.GetAppropriate(_userDefinedSymbolSubtreeRoot);
            }
        }

        public SymbolTreeBranch UserDefinedCurveSubtreeRoot
        {
            get
            {
                lock (_treeLockObject)
                    return _userDefinedCurveSubtreeRoot == null ? null : PerThreadSymbolTreeBranch.GetAppropriate(_userDefinedCurveSubtreeRoot);
            }
        }

        public SynchronizedResult<string> GetDataHubBaseUrl(string brandingId)
        {
            return AvalancheQueries.GetDataHubUrl(_avalancheConnection)
                .WhereIf(brandingId != null, row => row.Key == brandingId)
                .Select(row => row.Value)
                .ToSynchronizedResult()
                .Select(urls => (urls.FirstOrDefault(), WithSynchronizationStatusHelpers.Stable));
        }

        #endregion

        #region Server listeners

        public void OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            _connected = true;
            StatusChanged?.Invoke(reason);
        }

        public void OnDisconnected(ReconnectReason reason)
        {
            _connected = false;
            StatusChanged?.Invoke(reason);
        }

        public void OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            _connected = false;
            if (credentialsNeededBeforeContinuing)
                CredentialsNeeded?.Invoke("BraveTia", errorMessage);
        }

        public void OnCredentialsExpired(AsyncServerConnectionInstance connectionInstance)
        {
            PasswordExpired?.Invoke(new PasswordChangeFacetImpl(new AsyncServerConnection(_connection.ConnectionPointSet), CurrentUsername), "Your password has expired.");
        }

        public void OnUserCredentialsNeeded()
        {
            CredentialsNeeded?.Invoke("BraveTia", null);
        }

        public void OnServerUnreachable(string errorMessage)
        {
            ServerUnreachable?.Invoke(new Exception(errorMessage));
        }

        public void OnServerReachable()
        {
        }

        public void OnBroadcastMessage(string message)
        {
            BroadcastMessage?.Invoke(DateTime.Now, message);
        }

        public void OnMessageOfTheDay(string message)
        {
            BroadcastMessage?.Invoke(DateTime.Now, message);
        }

        #endregion
    }
}
