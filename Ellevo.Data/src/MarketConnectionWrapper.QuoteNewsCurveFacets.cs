/*
 * Exposes a group of market-data facets on the connection wrapper by forwarding each call to the
 * matching underlying facet obtained through GetFacet, wrapping live results before handing them
 * out. Three patterns recur: plain pass-through for formula, folder, server and
 * option-chain-analytics operations; single lazily built wrappers held in fields, whose
 * OnDisposedAction clears the field so the next access builds a new one; and keyed wrappers. Keyed
 * wrappers are looked up with TryGetExistingWrapper and registered with TrackWrapper, so repeated
 * requests with equal arguments share one wrapper. Each key is a tuple that starts with a type
 * tag, which keeps requests from different methods apart even when their other arguments match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using System.Threading.Tasks;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;
using System.Text.Json;

namespace Ellevo.Data
{
    public partial class MarketConnectionWrapper : MarketConnection,
        AlertsFacet, AuthTokenProviderFacet, UnitFacet, ChangePasswordFacet, ChatFacet, 
        CredentialsFacet, CredentialsProviderFacet, OptionChainModelFacet, CurveFacet, 
        DynamicQuoteFacet, HistoryPreviewFacet, HolidaysFacet, IdentityProviderFacet, 
        LiveExchangeRateSourceListFacet, LiveTableFacet, LocalSymbolsFacet, NewsFacet,
        OptionChainAnalyticsFacet, OptionAnalyticsFacet, QuoteChainFacet, PriceFormatFacet, 
        PermissionedComponentsFacet, QuoteFacet, ExchangesFacet, DataProvidersFacet, 
        RootSymbolsFacet, SymbolChainFacet, ServerConnectionFacet, SymbolPropertiesFacet, 
        SymbolSearchFacet, SymbolTreeFacet, TimeSeriesFacet, UploadPriceFacet, 
        UserDefinedSymbolsFacet, CalendarsFacet, GeospatialFacet, DataHubSymbolsFacet,
        DataHubChainFacet, DataHubMetadataFacet, StatusFacet, ProductIdFacet, FieldSetFacet,
        NativeFrequencyFacet, VolumeAtPriceFacet
    {
        #region UserDefinedSymbols Facet

        /// <summary>
        /// Built on first read from the user-defined symbols facet's subtree root. The disposal
        /// callback clears the field, so a read after the wrapper is disposed asks the facet again
        /// and builds a new wrapper instead of returning a disposed one.
        /// GetAppropriateBranchWrapper is given null as its second argument here, as for every tree
        /// root in this file.
        /// </summary>
        public SymbolTreeBranch UserDefinedSymbolsSubtreeRoot
        {
            get
            {
                if (_userDefinedSymbolsSubTreeRoot == null)
                {
                    var w = GetAppropriateBranchWrapper(GetFacet<UserDefinedSymbolsFacet>().UserDefinedSymbolsSubtreeRoot, null);
                    w.OnDisposedAction = () => _userDefinedSymbolsSubTreeRoot = null;
                    _userDefinedSymbolsSubTreeRoot = w;
                }
                return _userDefinedSymbolsSubTreeRoot;
            }
        }
        /// <summary>
        /// Same lazy pattern as UserDefinedSymbolsSubtreeRoot but with its own field, so the symbol
        /// and curve subtrees are cached and reset independently of each other.
        /// </summary>
        public SymbolTreeBranch UserDefinedCurveSubtreeRoot
        {
            get
            {
                if (_userDefinedCurvesSubTreeRoot == null)
                {
                    var w = GetAppropriateBranchWrapper(GetFacet<UserDefinedSymbolsFacet>().UserDefinedCurveSubtreeRoot, null);
                    w.OnDisposedAction = () => _userDefinedCurvesSubTreeRoot = null;
                    _userDefinedCurvesSubTreeRoot = w;
                }
                return _userDefinedCurvesSubTreeRoot;
            }
        }

        /// <summary>
        /// Forwarded unchanged to the underlying facet. The result is returned as is, neither
        /// wrapped nor cached, as with the other formula and folder operations in this region.
        /// </summary>
        public UserDefinedFormulaOperationResult<bool?> Validate(UserDefinedFormulaSymbolTreeLeaf symbol)
        {
            return GetFacet<UserDefinedSymbolsFacet>().Validate(symbol);
        }

        /// <summary>
        /// The two overloads select the range either by a count of days back or by explicit from
        /// and to dates; both pass straight through and return the facet's task without awaiting
        /// it.
        /// </summary>
        public Task<List<DailyBar>> GetDailyData(string udf, int daysBack)
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetDailyData(udf, daysBack);
        }

        public Task<List<DailyBar>> GetDailyData(string udf, DateTime from, DateTime to)
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetDailyData(udf, from, to);
        }

        public SynchronizedResult<IEnumerable<UserDefinedFormulaInfo>> GetFormula(string formulaName, string marketScriptNamespace = null, bool includeNameSpace = true)
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetFormula(formulaName, marketScriptNamespace, includeNameSpace);
        }

        public GetUserDefinedFormulaResult FindFormulas(string searchPattern, bool includeNamespace = true)
        {
            return GetFacet<UserDefinedSymbolsFacet>().FindFormulas(searchPattern, includeNamespace);
        }

        public GetUserDefinedFormulaRevisionsResult GetFormulaRevisions(string formulaName)
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetFormulaRevisions(formulaName);
        }

        public GetUserDefinedFormulaResult GetFormulas(Suid? parentFolderId)
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetFormulas(parentFolderId);
        }

        public SynchronizedResult<IEnumerable<UserDefinedFormulaInfo>> GetAllCurveFormulas()
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetAllCurveFormulas();
        }

        public GetUserDefinedFormulaFolderResult GetFolder(Suid? folderId)
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetFolder(folderId);
        }

        public GetUserDefinedFormulaFolderResult GetFolders(Suid? parentFolderId)
        {
            return GetFacet<UserDefinedSymbolsFacet>().GetFolders(parentFolderId);
        }

        public UserDefinedFormulaOperationResult<bool?> CreateFormula(UserDefinedFormulaInfo formulaDefinition, Suid? parentFolderId, bool overloadPublic)
        {
            return GetFacet<UserDefinedSymbolsFacet>().CreateFormula(formulaDefinition, parentFolderId, overloadPublic);
        }

        public UserDefinedFormulaOperationResult<bool?> ModifyFormula(UserDefinedFormulaInfo formulaDefinition, Suid? scriptId, Suid? parentFolderId, bool isDirectRootChild)
        {
            return GetFacet<UserDefinedSymbolsFacet>().ModifyFormula(formulaDefinition, scriptId, parentFolderId, isDirectRootChild);
        }

        public UserDefinedFormulaOperationResult<bool?> RenameFormula(string formulaName, string newFormulaName, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            return GetFacet<UserDefinedSymbolsFacet>().RenameFormula(formulaName, newFormulaName, visibility, scriptId);
        }

        public UserDefinedFormulaOperationResult<bool?> MoveFormula(string formulaName, Suid? newParentFolderId, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            return GetFacet<UserDefinedSymbolsFacet>().MoveFormula(formulaName, newParentFolderId, visibility, scriptId);
        }

        public UserDefinedFormulaOperationResult<bool?> DeleteFormula(string formulaName, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            return GetFacet<UserDefinedSymbolsFacet>().DeleteFormula(formulaName, visibility, scriptId);
        }
        /// <summary>
        /// Explicit interface implementation, so CreateFolder is reachable only through a
        /// UserDefinedSymbolsFacet reference and not as a public member of the wrapper, unlike
        /// ModifyFolder, RenameFolder and MoveFolder.
        /// </summary>
        UserDefinedFormulaOperationResult<Suid?> UserDefinedSymbolsFacet.CreateFolder(string folderName, string description, Suid? parentFolderId, UserDefinedFormulaVisibility visibility)
        {
            return GetFacet<UserDefinedSymbolsFacet>().CreateFolder(folderName, description, parentFolderId, visibility);
        }

        public UserDefinedFormulaOperationResult<Suid?> ModifyFolder(Suid folderId, string newFolderName, string newDescription)
        {
            return GetFacet<UserDefinedSymbolsFacet>().ModifyFolder(folderId, newFolderName, newDescription);
        }

        public UserDefinedFormulaOperationResult<bool?> RenameFolder(Suid folderId, string newFolderName)
        {
            return GetFacet<UserDefinedSymbolsFacet>().RenameFolder(folderId, newFolderName);
        }

        public UserDefinedFormulaOperationResult<bool?> MoveFolder(Suid folderId, Suid? newParentFolderId)
        {
            return GetFacet<UserDefinedSymbolsFacet>().MoveFolder(folderId, newParentFolderId);
        }
        /// <summary>
        /// Also an explicit interface implementation, so callers need a UserDefinedSymbolsFacet
        /// reference. The deleteAll flag is passed on without being interpreted here.
        /// </summary>
        UserDefinedFormulaOperationResult<bool?> UserDefinedSymbolsFacet.DeleteFolder(Suid folderId, bool deleteAll)
        {
            return GetFacet<UserDefinedSymbolsFacet>().DeleteFolder(folderId, deleteAll);
        }

        #endregion

        #region LiveExchangeRateSourceList Facet

        /// <summary>
        /// Wraps the facet's live list once and keeps it in a field. The wrapper's disposal
        /// callback nulls that field, so the next read wraps the facet's list again rather than
        /// returning a disposed wrapper.
        /// </summary>
        public LiveList<ExchangeRateSource> SupportedExchangeRateSources
        {
            get
            {
                if (_supportedExchangeRateSources == null)
                {
                    _supportedExchangeRateSources = LiveListWrapper.Make(GetFacet<LiveExchangeRateSourceListFacet>().SupportedExchangeRateSources);
                    _supportedExchangeRateSources.OnDisposedAction = () => _supportedExchangeRateSources = null;
                }
                return _supportedExchangeRateSources;
            }
        }
        #endregion

        #region Alerts Facet

        /// <summary>
        /// Read through to the facet on every access; the wrapper does not cache these values.
        /// </summary>
        public IEnumerable<Field> AvailableFields { get => GetFacet<AlertsFacet>().AvailableFields; }
        public Field DefaultField { get => GetFacet<AlertsFacet>().DefaultField; }

        /// <summary>
        /// Cached in _priceAlerts like the exchange rate sources list and reset to null when that
        /// wrapper is disposed.
        /// </summary>
        public LiveList<PriceAlert> PriceAlerts
        {
            get
            {
                if (_priceAlerts == null)
                {
                    _priceAlerts = LiveListWrapper.Make(GetFacet<AlertsFacet>().PriceAlerts);
                    _priceAlerts.OnDisposedAction = () => _priceAlerts = null;
                }
                return _priceAlerts;
            }
        }

        /// <summary>
        /// Save and Remove return the facet's task directly and do not touch the cached PriceAlerts
        /// wrapper here.
        /// </summary>
        public Task<SynchronizationStatus> Save(PriceAlert alert)
        {
            return GetFacet<AlertsFacet>().Save(alert);
        }

        public Task<SynchronizationStatus> Remove(Guid id)
        {
            return GetFacet<AlertsFacet>().Remove(id);
        }

        /// <summary>
        /// Keyed by the alert object itself. A second Subscribe for the same alert while its
        /// wrapper is still tracked returns that wrapper and does not open another subscription on
        /// the facet.
        /// </summary>
        public AlertSubscription Subscribe(PriceAlert alert)
        {
            var w = TryGetExistingWrapper<AlertSubscriptionWrapper>(alert);
            if (w == null)
            {
                var s = GetFacet<AlertsFacet>().Subscribe(alert);
                w = TrackWrapper(new AlertSubscriptionWrapper(s), alert);
            }
            return w;
        }
        #endregion

        #region Curve Facet

        /// <summary>
        /// The symbol is cloned before it becomes part of the key and is passed to the facet, so
        /// the tracked key is a separate instance from the caller's. Example: two calls with equal
        /// symbol and options both build the tuple (typeof(TimeSeries), symbol, options). The
        /// second call finds the first wrapper, and the facet's GetCurve is not called again. A
        /// null symbol throws NullReferenceException at Clone.
        /// </summary>
        public TimeSeries GetCurve(SymbolEntity symbol, CurveOptions options)
        {
            symbol = symbol.Clone();
            var key = Tuple.Create(typeof(TimeSeries), symbol, options);
            var w = TryGetExistingWrapper<TimeSeriesWrapperImpl>(key);
            // EffectiveHibernationLevel is read at the moment the wrapper is created.
            if (w == null)
                w = TrackWrapper(TimeSeriesWrapperImpl.Make(GetFacet<CurveFacet>().GetCurve(symbol, options), EffectiveHibernationLevel), key);
            return w;
        }

        /// <summary>
        /// Cached per symbol string without cloning, since strings are immutable. The ?? creates
        /// and tracks a new wrapper only when no existing one is found for that key.
        /// </summary>
        public CurveDates GetCurveDates(string symbol)
        {
            var key = Tuple.Create(typeof(CurveDates), symbol);
            return TryGetExistingWrapper<CurveDatesWrapper>(key) ?? TrackWrapper(new CurveDatesWrapper(GetFacet<CurveFacet>().GetCurveDates(symbol)), key);
        }

        /// <summary>
        /// Explicit implementation of CurveFacet.GetQuote. The key's first element is the value
        /// tuple (typeof(CurveFacet), typeof(Quote)), which differs from the key shapes used by the
        /// public GetQuote and by DynamicQuoteFacet.GetQuote. A curve quote and a regular quote for
        /// the same symbol therefore get separate wrappers. It always builds a plain QuoteWrapper
        /// instead of going through GetAppropriateQuoteWrapper.
        /// </summary>
        Quote CurveFacet.GetQuote(SymbolEntity symbol)
        {
            symbol = symbol.Clone();
            var key = Tuple.Create((typeof(CurveFacet), typeof(Quote)), symbol);
            var w = TryGetExistingWrapper<QuoteWrapper>(key);
            if (w == null)
                w = TrackWrapper(new QuoteWrapper(GetFacet<CurveFacet>().GetQuote(symbol), EffectiveHibernationLevel), key);
            return w;
        }

        /// <summary>
        /// Unlike the other lazily built lists, this one reads the facet's list on each access and
        /// uses that list object as the key. The same underlying list yields the same tracked
        /// wrapper, while a different list object from the facet gets a new one.
        /// </summary>
        public LiveList<CurveValueType> SupportedCurveValueTypes
        {
            get
            {
                var realList = GetFacet<CurveFacet>().SupportedCurveValueTypes;
                var w = TryGetExistingWrapper<LiveListWrapper<CurveValueType>>(realList);
                if (w == null)
                    w = TrackWrapper(LiveListWrapper.Make(realList), realList);
                return w;
            }
        }
        #endregion

        #region ServerConnection Facet

        public string EnvironmentName { get => GetFacet<ServerConnectionFacet>().EnvironmentName; }
        public ServerSet ServerSet { get => GetFacet<ServerConnectionFacet>().ServerSet; }

        /// <summary>
        /// Forwards the switch to the facet; no cached wrappers are disposed in this method.
        /// </summary>
        public void SwitchToEnvironment(ServerSet serverSet, ServerEnvironment? environment)
        {
            GetFacet<ServerConnectionFacet>().SwitchToEnvironment(serverSet, environment);
        }

        /// <summary>
        /// Force disposal of all symbol trees that we have active.
        /// </summary>
        private void DisposeSymboltree(string environment, bool usernamechanged)
        {
            // ForceDisposeWrapper takes each field by reference so it can act on the field itself.
            // For the three curve roots, whose getters below set OnDisposedAction to clear their
            // field, the next read finds null and builds a fresh wrapper from the facet.
            ForceDisposeWrapper(ref _symbolTreeRoot);
            ForceDisposeWrapper(ref _curveTreeRoot);
            ForceDisposeWrapper(ref _curveSeriesTreeRoot);
            ForceDisposeWrapper(ref _localCurvesTreeRoot);
            ForceDisposeWrapper(ref _localSymbolsTreeRoot);
        }

        public void SetImpersonatedLogin(string impersonatedlogin, string envId)
        {
            GetFacet<ServerConnectionFacet>().SetImpersonatedLogin(impersonatedlogin, envId);
        }

        public void SetNewConnectionInformation(ServerSet serverSet, string impersonatedLogin, ServerEnvironment environment, KeyValuePair<string, string>[] bootstrapParams)
        {
            GetFacet<ServerConnectionFacet>().SetNewConnectionInformation(serverSet, impersonatedLogin, environment, bootstrapParams);
        }

        #endregion

        #region Status Facet

        public bool AllOk { get => GetFacet<StatusFacet>().AllOk; }
        public string ErrorMessage { get => GetFacet<StatusFacet>().ErrorMessage; }

        /// <summary>
        /// Subscriptions are kept in _statusChanged. Wrapper.AddHandler and RemoveHandler return
        /// the updated delegate and are given a callback that attaches or detaches
        /// OnRealStatusChanged on the underlying facet's event. The facet's event is therefore
        /// connected through OnRealStatusChanged and not to callers' handlers directly.
        /// </summary>
        public event Action<ReconnectReason> StatusChanged
        {
            add => _statusChanged = Wrapper.AddHandler(value, _statusChanged, () => GetFacet<StatusFacet>().StatusChanged += OnRealStatusChanged);
            remove => _statusChanged = Wrapper.RemoveHandler(value, _statusChanged, () => GetFacet<StatusFacet>().StatusChanged -= OnRealStatusChanged);
        }

        /// <summary>
        /// Re-raises the facet's event to this wrapper's subscribers; the null-conditional call
        /// does nothing when no subscriber remains.
        /// </summary>
        private void OnRealStatusChanged(ReconnectReason reason)
        {
            _statusChanged?.Invoke(reason);
        }

        /// <summary>
        /// Same pattern as StatusChanged, with its own delegate field and forwarding method.
        /// </summary>
        public event Action<string, bool> EnvironmentChanged
        {
            add => _environmentChanged = Wrapper.AddHandler(value, _environmentChanged, () => GetFacet<StatusFacet>().EnvironmentChanged += OnRealEnvironmentChanged);
            remove => _environmentChanged = Wrapper.RemoveHandler(value, _environmentChanged, () => GetFacet<StatusFacet>().EnvironmentChanged -= OnRealEnvironmentChanged);
        }

        private void OnRealEnvironmentChanged(string environment, bool usernamechanged)
        {
            _environmentChanged?.Invoke(environment, usernamechanged);
        }
        #endregion StatusFacet

        #region QuoteFacet

        public IEnumerable<Field> QuoteFields { get => GetFacet<QuoteFacet>().QuoteFields; }

        /// <summary>
        /// Wraps the plain symbol string in a SingleSymbolEntity and goes through the entity
        /// overload, so both overloads share one caching path.
        /// </summary>
        public Quote GetQuote(string symbol)
        {
            return GetQuote(new SingleSymbolEntity(symbol));
        }

        /// <summary>
        /// Clones before keying, as in GetCurve. The tag here is the RuntimeTypeHandle of Quote,
        /// not the Type, so this Tuple type never equals the Type-tagged keys built elsewhere. A
        /// null entity throws NullReferenceException at Clone.
        /// </summary>
        public Quote GetQuote(SymbolEntity symbolEntity)
        {
            symbolEntity = symbolEntity.Clone();
            var key = Tuple.Create(typeof(Quote).TypeHandle, symbolEntity);
            var w = TryGetExistingWrapper<QuoteWrapper>(key);
            if (w == null)
                w = TrackWrapper(GetAppropriateQuoteWrapper(GetFacet<QuoteFacet>().GetQuote(symbolEntity)), key);
            return w;
        }

        /// <summary>
        /// Chooses the wrapper type from the runtime type of the facet's quote. A quote that
        /// implements WithQuoteViewSpec gets QuoteWrapperWithViewSpec, which also receives this
        /// connection wrapper. Any other quote, including null, gets a plain QuoteWrapper.
        /// </summary>
        private QuoteWrapper GetAppropriateQuoteWrapper(Quote real)
        {
            if (real is WithQuoteViewSpec)
                return new QuoteWrapperWithViewSpec(this, real, EffectiveHibernationLevel);
            else
                return new QuoteWrapper(real, EffectiveHibernationLevel);
        }

        public ReadOnlyArray<QuoteViewColumnSpec> DefaultColumns { get => GetFacet<QuoteFacet>().DefaultColumns; }

        #endregion

        #region DynamicQuoteFacet

        /// <summary>
        /// Rejects null up front with ArgumentNullException, where the other Clone-based methods
        /// would fail with NullReferenceException. The three-element key of the DynamicQuoteFacet
        /// and Quote type handles plus the entity keeps dynamic quotes apart from those returned by
        /// the public GetQuote for the same entity.
        /// </summary>
        Quote DynamicQuoteFacet.GetQuote(SymbolEntity symbolEntity)
        {
            symbolEntity = (symbolEntity ?? throw new ArgumentNullException(nameof(symbolEntity))).Clone();            
            var key = Tuple.Create(typeof(DynamicQuoteFacet).TypeHandle, typeof(Quote).TypeHandle, symbolEntity);
            var w = TryGetExistingWrapper<QuoteWrapper>(key);
            if (w == null)
                w = TrackWrapper(GetAppropriateQuoteWrapper(GetFacet<DynamicQuoteFacet>().GetQuote(symbolEntity)), key);
            return w;
        }
        #endregion

        #region News

        /// <summary>
        /// The second part of the key comes from NewsFacetHelpers.CreateNewsSubscriptionKey over
        /// all five filters, so calls whose filters produce equal keys share one
        /// NewsArticlesWrapper. The optional filters are null when omitted.
        /// </summary>
        public NewsArticles GetNews(IEnumerable<string> sources, NewsKeywords headerKeywords = null, NewsKeywords bodyKeywords = null, IEnumerable<string> categories = null, NewsDateRange dateRange = null)
        {
            var key = Tuple.Create(typeof(NewsArticles), NewsFacetHelpers.CreateNewsSubscriptionKey(sources, headerKeywords, bodyKeywords, categories, dateRange));
            var w = TryGetExistingWrapper<NewsArticlesWrapper>(key);
            if (w == null)
            {
                var newsArticle = GetFacet<NewsFacet>().GetNews(sources, headerKeywords, bodyKeywords, categories, dateRange);
                w = TrackWrapper(new NewsArticlesWrapper(newsArticle), key);
            }
            return w;
        }

        /// <summary>
        /// With forceRefresh set, an existing tracked wrapper is force-disposed and dropped so a
        /// new article is fetched from the facet, and forceRefresh is also passed to the facet.
        /// Without it, a tracked wrapper for the same story number and source is returned and the
        /// facet is not called.
        /// </summary>
        public NewsTextArticle GetNewsArticle(string storyNumber, string source, bool forceRefresh = false)
        {
            var key = Tuple.Create(typeof(NewsTextArticle), storyNumber, source);
            var w = TryGetExistingWrapper<NewsTextArticleWrapper>(key);
            if (forceRefresh && w != null)
            {
                w.ForceDispose();
                w = null;
            }
            if (w == null)
            {
                var newsArticle = GetFacet<NewsFacet>().GetNewsArticle(storyNumber, source, forceRefresh);
                w = TrackWrapper(new NewsTextArticleWrapper(newsArticle), key);
            }
            return w;
        }

        /// <summary>
        /// Same refresh rule as GetNewsArticle. Its own key tag means a story's body and article
        /// wrappers are cached separately.
        /// </summary>
        public NewsTextArticleBody GetNewsArticleBody(string storyNumber, string source, bool forceRefresh = false)
        {
            var key = Tuple.Create(typeof(NewsTextArticleBody), storyNumber, source);
            var w = TryGetExistingWrapper<NewsTextArticleBodyWrapper>(key);
            if (forceRefresh && w != null)
            {
                w.ForceDispose();
                w = null;
            }
            if (w == null)
            {
                var newsArticleBody = GetFacet<NewsFacet>().GetNewsArticleBody(storyNumber, source, forceRefresh);
                w = TrackWrapper(new NewsTextArticleBodyWrapper(newsArticleBody), key);
            }
            return w;
        }

        public FixedPageNewsArticle GetFixedPageNewsArticle(string source, string page)
        {
            var key = Tuple.Create(typeof(FixedPageNewsArticle), source, page);
            var w = TryGetExistingWrapper<FixedPageNewsArticleWrapper>(key);
            if (w == null)
                w = TrackWrapper(new FixedPageNewsArticleWrapper(GetFacet<NewsFacet>().GetFixedPageNewsArticle(source, page)), key);
            return w;
        }

        /// <summary>
        /// All five arguments form the key. Changing the date range or the article count gets a
        /// separate wrapper, and leaving numOfArticles null is keyed apart from giving a number.
        /// </summary>
        public FixedPageNewsArticles GetFixedPageNewsArticles(string source, string page, DateTime from, DateTime to, int? numOfArticles = null)
        {
            var key = Tuple.Create(typeof(FixedPageNewsArticles), source, page, from, to, numOfArticles);
            var w = TryGetExistingWrapper<FixedPageNewsArticlesWrapper>(key);
            if (w == null)
                w = TrackWrapper(new FixedPageNewsArticlesWrapper(GetFacet<NewsFacet>().GetFixedPageNewsArticles(source, page, from, to, numOfArticles)), key);
            return w;
        }

        /// <summary>
        /// A single cached wrapper held in a field. The disposal callback, set through the object
        /// initializer, clears the field so a later call fetches the sources again.
        /// </summary>
        public NewsSources GetNewsSources()
        {
            if (_newsSources == null)
            {
                _newsSources = new NewsSourcesWrapper(GetFacet<NewsFacet>().GetNewsSources()) { OnDisposedAction = () => _newsSources = null };
            }
            return _newsSources;
        }

        /// <summary>
        /// Same lazy, self-clearing pattern as GetNewsSources.
        /// </summary>
        public FixedPageNewsTree GetFixedPageNewsTree()
        {
            if (_fixedPageNewsTree == null)
            {
                _fixedPageNewsTree = new FixedPageNewsTreeWrapper(GetFacet<NewsFacet>().GetFixedPageNewsTree()) { OnDisposedAction = () => _fixedPageNewsTree = null };                
            }
            return _fixedPageNewsTree;
        }

        #endregion

        #region Format
        /// <summary>
        /// One tracked format wrapper per symbol string.
        /// </summary>
        public LivePriceFormat GetFormat(string symbol)
        {
            var key = Tuple.Create(typeof(LivePriceFormat), symbol);
            var w = TryGetExistingWrapper<LivePriceFormatWrapper>(key);
            if (w == null)
                w = TrackWrapper(new LivePriceFormatWrapper(GetFacet<PriceFormatFacet>().GetFormat(symbol)), key);
            return w;
        }
        #endregion

        #region OptionAnalyticsFacet
        /// <summary>
        /// Keyed by the symbol plus the parameters object, so reuse depends on how
        /// OptionAnalyticsParameters compares for equality.
        /// </summary>
        public OptionAnalytics GetOptionAnalytics(string symbol, OptionAnalyticsParameters parameters)
        {
            var key = Tuple.Create(typeof(OptionAnalytics), symbol, parameters);
            var w = TryGetExistingWrapper<OptionAnalyticsWrapper>(key);
            if (w == null)
                w = TrackWrapper(new OptionAnalyticsWrapper(GetFacet<OptionAnalyticsFacet>().GetOptionAnalytics(symbol, parameters)), key);
            return w;
        }
        #endregion

        #region OptionChainAnalyticsFacet
        /// <summary>
        /// Passed through with no wrapper or cache, so each call returns whatever the facet
        /// returns.
        /// </summary>
        public OptionChainAnalytics GetOptionChainAnalytics(OptionGroupKey optionGroupKey, int? atmCount, OptionChainAnalyticsParameters parameters)
        {
            return GetFacet<OptionChainAnalyticsFacet>().GetOptionChainAnalytics(optionGroupKey, atmCount, parameters);
        }
        #endregion

        #region OptionChainfacet
        /// <summary>
        /// Served by OptionChainAnalyticsFacet; the live list wrapper is tracked per underlier
        /// string.
        /// </summary>
        public LiveList<OptionGroupInfo> GetOptionGroups(string underlier)
        {
            var key = Tuple.Create(typeof(LiveList<OptionGroupInfo>), underlier);
            var w = TryGetExistingWrapper<LiveListWrapper<OptionGroupInfo>>(key);
            if (w == null)
                w = TrackWrapper(LiveListWrapper.Make(GetFacet<OptionChainAnalyticsFacet>().GetOptionGroups(underlier)), key);
            return w;
        }
        #endregion

        #region SymbolChainFactet
        /// <summary>
        /// The entity is cloned and cast back to ChainUnderlierEntity before keying. This key has
        /// two elements while GetChain's has five, so the two methods never share a wrapper even
        /// though both are tagged with LiveSymbolChainSymbols.
        /// </summary>
        public LiveSymbolChainSymbols GetChainSymbols(ChainUnderlierEntity rootOrUnderlier)
        {
            rootOrUnderlier = (ChainUnderlierEntity)rootOrUnderlier.Clone();
            var key = Tuple.Create(typeof(LiveSymbolChainSymbols), rootOrUnderlier);
            var w = TryGetExistingWrapper<LiveSymbolChainSymbolsWrapper>(key);
            if (w == null)
                w = TrackWrapper(new LiveSymbolChainSymbolsWrapper(GetFacet<SymbolChainFacet>().GetChainSymbols(rootOrUnderlier)), key);
            return w;
        }

        /// <summary>
        /// Goes to DataHubChainFacet rather than SymbolChainFacet. The expiration date, security
        /// type and exchange code all take part in the key, so a null value and a given value are
        /// keyed apart.
        /// </summary>
        public LiveSymbolChainSymbols GetChain(ChainUnderlierEntity rootOrUnderlier, DateTime expirationDate, string securityType = null, string exchangeCode = null)
        {
            rootOrUnderlier = (ChainUnderlierEntity)rootOrUnderlier.Clone();
            var key = Tuple.Create(typeof(LiveSymbolChainSymbols), rootOrUnderlier, expirationDate, securityType, exchangeCode);
            var w = TryGetExistingWrapper<LiveSymbolChainSymbolsWrapper>(key);
            if (w == null)
                w = TrackWrapper(new LiveSymbolChainSymbolsWrapper(GetFacet<DataHubChainFacet>().GetChain(rootOrUnderlier, expirationDate, securityType, exchangeCode)), key);
            return w;
        }
        #endregion
                
        #region RootSymbolsFacet
        /// <summary>
        /// Lazy single wrapper like GetNewsSources, cleared by its disposal callback.
        /// </summary>
        public LiveRootSymbols GetRootSymbols()
        {
            if (_rootSymbols == null)
            {
                _rootSymbols = new LiveRootSymbolsWrapper(GetFacet<RootSymbolsFacet>().GetRootSymbols()) { OnDisposedAction = () => _rootSymbols = null };                
            }
            return _rootSymbols;
        }

        /// <summary>
        /// Follows the UserDefinedSymbolsSubtreeRoot pattern. This root and the two below are among
        /// the fields DisposeSymboltree force-disposes, after which the getter builds a new
        /// wrapper.
        /// </summary>
        public SymbolTreeBranch CurveTreeRoot
        {
            get
            {
                if (_curveTreeRoot == null)
                {
                    var w = GetAppropriateBranchWrapper(GetFacet<RootSymbolsFacet>().CurveTreeRoot, null);
                    w.OnDisposedAction = () => _curveTreeRoot = null;
                    _curveTreeRoot = w;
                }
                return _curveTreeRoot;
            }
        }

        public SymbolTreeBranch CurveSeriesTreeRoot
        {
            get
            {
                if (_curveSeriesTreeRoot == null)
                {
                    var w = GetAppropriateBranchWrapper(GetFacet<RootSymbolsFacet>().CurveSeriesTreeRoot, null);
                    w.OnDisposedAction = () => _curveSeriesTreeRoot = null;
                    _curveSeriesTreeRoot = w;
                }
                return _curveSeriesTreeRoot;
            }
        }

        /// <summary>
        /// Cached in its own field and reset by its disposal callback, independently of the curve
        /// and curve series roots.
        /// </summary>
        public SymbolTreeBranch LocalCurvesTreeRoot
        {
            get
            {
                if (_localCurvesTreeRoot == null)
                {
                    var w = GetAppropriateBranchWrapper(GetFacet<RootSymbolsFacet>().LocalCurvesTreeRoot, null);
                    w.OnDisposedAction = () => _localCurvesTreeRoot = null;
                    _localCurvesTreeRoot = w;
                }
                return _localCurvesTreeRoot;
            }
        }
        #endregion
    }
}
