namespace Ellevo.Data.TorriRix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Threading.Tasks;
    using Ellevo.Connectivity.AvalancheClient;
    using Ellevo.Connectivity.IpcClient;
    using QuadeRex;
    using JetBrains.Annotations;
    using QuadeRex.Authentication;
    using QuadeRex.Collections;
    using QuadeRex.Diagnostics;

    partial class GvIpcMarketConnection
    {
        public Task<List<DailyBar>> GetDailyData([CanBeNull] string udf, DateTime from, DateTime to)
        {
            var source = new TaskCompletionSource<List<DailyBar>>();
            Date startDate = new Date(from), stopDate = new Date(to);
            AsyncQueryWithPredicateCondition<KnownFields> query = QueryGenerators
                .GetDaily(_connection)
                .Async
                .Where(row => row.ChartStartDate == startDate && row.ChartStopDate == stopDate && row.PriceSymbol == udf && row.DailyBarInterval == BarInterval.Daily);

            query.Select(
                row => new DailyBar {
                    TradeDate = row.TradeDateTimeUtc,
                    Close = row.Close,
                }
            ).ResponseReceived += async response =>
            {
                if (response.DownloadStatus == DownloadStatus.Completed)
                    try
                    {
                        source.TrySetResult(response.ToList());
                    }
                    catch (Exception ex)
                    {
                        source.TrySetException(ex);
                    }
                else
                    source.TrySetException(new InvalidOperationException($"Daily data query ended with status {response.DownloadStatus}."));
            };

            return source.Task;
        }

        #region UDF Cache 
        /// <summary>
        /// Try to remove the given formula (UDF) from the cache, in each namespace it was asked in
        /// </summary>
        /// <param name="formulaName"></param>
        private void ClearUdfCache(string formulaName)
        {
            lock (_udfCache)
                foreach (var key in _udfCache.Keys.Where(key => key.Name == formulaName).ToList())
                    _udfCache.Remove(key);
        }

        /// <summary>
        /// Clears the UDF cache
        /// </summary>
        private void InvalidateUdfCache()
        {
            lock (_udfCache)
                _udfCache.Clear();
        }
        #endregion 

        #region Curve Impacted Methods

        /// <summary>
        /// Refreshes all the curve formulas if the given formula is a curve formula
        /// </summary>
        /// <param name="formula">Formula to check, this refreshes all the curve formula cache</param>
        private void RefreshCurveFormulasIfNeeded(UserDefinedFormulaInfo formula)
        {
            if (FormulaUtilities.IsCurve(formula))
            {
                _curveFormulas.Refresh();
            }
        }

        /// <summary>
        /// Refreshed all the curve formula if the given curve formula is exists in the <see cref="_curveFormulas"/>
        /// </summary>
        /// <param name="formula">Curve Formula to identify if it exist, this refreshes all the curve formula cache</param>
        private void RefreshCurveFormulasIfNeeded(string formula)
        {
            using (var allCurveFormulas = _curveFormulas.Value)
            {
                var userDefinedFormulas = allCurveFormulas.Items.Select(item => item.Symbol);
                if (userDefinedFormulas.Contains(formula, StringComparer.OrdinalIgnoreCase))
                {
                    _curveFormulas.Refresh();
                }
            }
        }

        /// <summary>
        /// Refreshed all the curve formula
        /// </summary>
        private void RefreshCurveFormulas() => _curveFormulas.Refresh();

        #endregion

        #region UDF Methods

        /// <summary>
        /// Gets a PerThreadAware list of Formula (UDF) info based in the given formula name
        /// </summary>
        /// <param name="formulaName">Formula Name is the name of the Formula (UDF)</param>
        /// <param name="marketScriptNamespace">The formula (UDF) namespace</param>
        /// <param name="includeNameSpace"> <see cref="bool"><c>True</c></see> to include the formula (UDF) namespace, otherwise the default formula namespace will set to <c>public</c></param>
        /// <returns></returns>
        public SynchronizedResult<IEnumerable<UserDefinedFormulaInfo>> GetFormula(string formulaName, string marketScriptNamespace = null, bool includeNameSpace = true)
        {
            PerThreadLiveList<UserDefinedFormulaInfo> result;
            var createQuery = new Func<IAsyncQueryResult<UserDefinedFormulaInfo>>(() => MarketScriptQueries.FindFormula(_avalancheConnection, formulaName, formulaSearchType: UserDefinedFormulaSearchType.Exact, marketScriptNamespace, includeNameSpace));
            var key = (formulaName, marketScriptNamespace, includeNameSpace);
            lock (_udfCache)
            {
                if (!_udfCache.TryGetValue(key, out result))
                {
                    result = new PerThreadLiveList<UserDefinedFormulaInfo>(createQuery);  // Note the query/hub are not initialized and instantiated yet.
                    _udfCache.Add(key, result);
                }
            }
            return result.Value;
        }

        /// <summary>
        /// Validates the given formula (UDF)
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> Validate(UserDefinedFormulaSymbolTreeLeaf formula)
        {
            return new MarketScriptValidationResult(MarketScriptQueries.ValidateFormula(_connection, formula));
        }

        /// <summary>
        /// Finds the formulas (UDF) matching the searchPattern
        /// </summary>
        /// <param name="searchPattern">formula (UDF) name/search pattern</param>
        /// <param name="includeNamespace"></param>
        /// <returns></returns>
        public GetUserDefinedFormulaResult FindFormulas(string searchPattern, bool includeNamespace = true)
        {
            return new GetMarketScriptQuerySyncResult(MarketScriptQueries.FindFormula(_avalancheConnection, searchPattern, includeNamespace: includeNamespace));
        }

        /// <summary>
        /// Get all the formula/s under the speecif folder/s
        /// </summary>
        /// <param name="parentFolderId">Formula (UDF) parent folder Guid</param>
        /// <returns></returns>
        public GetUserDefinedFormulaResult GetFormulas(Suid? parentFolderId)
        {
            return new GetMarketScriptQuerySyncResult(MarketScriptQueries.GetFormulas(_avalancheConnection, parentFolderId));
        }

        /// <summary>Return a PerThreadAware liveList of all curve formula in master
        /// </summary>
        /// <returns>SynchronizedResult &lt; IEnumerable &lt; UserDefinedFormulaInfo &gt; &gt;</returns>
        public SynchronizedResult<IEnumerable<UserDefinedFormulaInfo>> GetAllCurveFormulas() => _curveFormulas.Value;


        /// <summary>
        /// Gets the revision of the specified formula
        /// </summary>
        /// <param name="formulaName">Formula (UDF) name</param>
        /// <returns></returns>
        public GetUserDefinedFormulaRevisionsResult GetFormulaRevisions(string formulaName)
        {
            return new GetMarketScriptRevisionQuerySyncResult(MarketScriptQueries.GetFormulaRevisions(_avalancheConnection, formulaName));
        }

        /// <summary>
        /// Gets the folder of UDF
        /// </summary>
        /// <param name="folderId">Formula (UDF) folder Guid/Id</param>
        /// <returns></returns>
        public GetUserDefinedFormulaFolderResult GetFolder(Suid? folderId)
        {
            if (folderId == null)
            {
                return new UdfRootAsyncResult(UserDefinedSymbolsTreeRoot);
            }
            else
            {
                return new GetMarketScriptFolderQuerySyncResult(MarketScriptQueries.GetFolder(_avalancheConnection, folderId));
            }
        }


        /// <summary>
        /// Creates a new formula (UDF)
        /// </summary>
        /// <param name="formulaDefinition">Definition of the formula/metadata</param>
        /// <param name="parentFolderId">Parent folder Guid</param>
        /// <param name="overloadPublic"><see cref="bool"><c>True</c></see> will allow the formula (UDF) to be overloaded.<br></br> Note: will only evict it from cache in case of overload</param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> CreateFormula(UserDefinedFormulaInfo formulaDefinition, Suid? parentFolderId, bool overloadPublic)
        {
            var query = MarketScriptQueries.CreateFormula(_avalancheConnection, formulaDefinition, parentFolderId, overloadPublic);
            query.ResponseReceived += _ =>
            {
                if (query.DownloadStatus == DownloadStatus.Completed)
                {
                    ClearUdfCache(formulaDefinition.Symbol);
                    RefreshCurveFormulasIfNeeded(formulaDefinition);
                }
            };
            return new MarketScriptQuerySyncResult(query, UserDefinedSymbolsListGetter);
        }

        /// <summary>
        /// Modifies the formula (UDF) definition
        /// </summary>
        /// <param name="formulaDefinition"> Definition of the formula/metadata</param>
        /// <param name="scriptId"><see cref="Suid?"><c>ScriptId</c></see> of the formula (UDF) that uniquely identifies it within the backend database.</param>
        /// <param name="parentFolderId">Parent Folder Guid</param>
        /// <param name="isDirectRootChild"><see cref="bool"><c>True</c></see> if the formula (UDF) is direct root child, otherwise <c>False</c></param> 
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> ModifyFormula(UserDefinedFormulaInfo formulaDefinition, Suid? scriptId, Suid? parentFolderId, bool isDirectRootChild)
        {
            var query = MarketScriptQueries.ModifyFormula(_avalancheConnection, formulaDefinition, scriptId, parentFolderId, isDirectRootChild);
            query.ResponseReceived += _ =>
            {
                if (query.DownloadStatus == DownloadStatus.Completed)
                {
                    ClearUdfCache(formulaDefinition.Symbol);
                    RefreshCurveFormulasIfNeeded(formulaDefinition);
                }
            };
            return new MarketScriptQuerySyncResult(query, UserDefinedSymbolsListGetter);
        }

        /// <summary>
        /// Renames the Formula (UDF)
        /// </summary>
        /// <param name="formulaName">Formula (UDF) name to rename</param>
        /// <param name="newFormulaName">The new Formula (UDF) name</param>
        /// <param name="visibility">Visibility/scope for formula</param>
        /// <param name="scriptId"><see cref="Suid?"><c>ScriptId</c></see> of the formula (UDF) that uniquely identifies it within the backend database.</param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> RenameFormula(string formulaName, string newFormulaName, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            var query = MarketScriptQueries.RenameFormula(_avalancheConnection, formulaName, newFormulaName, visibility, scriptId);
            query.ResponseReceived += _ =>
            {
                if (query.DownloadStatus == DownloadStatus.Completed)
                {
                    ClearUdfCache(formulaName);
                    ClearUdfCache(newFormulaName);
                    RefreshCurveFormulasIfNeeded(formulaName);
                }
            };
            return new MarketScriptQuerySyncResult(query, UserDefinedSymbolsListGetter);
        }

        /// <summary>
        /// Moves the formula (UDF) 
        /// </summary>
        /// <param name="formulaName">Formula (UDF) name to move</param>
        /// <param name="newParentFolderId">The new parent folder Guid</param>
        /// <param name="visibility">Visibility/scope for formula</param>
        /// <param name="scriptId"><see cref="Suid?"><c>ScriptId</c></see> of the formula (UDF) that uniquely identifies it within the backend database.</param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> MoveFormula(string formulaName, Suid? newParentFolderId, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            var query = MarketScriptQueries.MoveFormula(_avalancheConnection, formulaName, newParentFolderId, visibility, scriptId);
            query.ResponseReceived += _ =>
            {
                if (query.DownloadStatus == DownloadStatus.Completed)
                {
                    ClearUdfCache(formulaName);
                    RefreshCurveFormulasIfNeeded(formulaName);
                }
            };
            return new MarketScriptQuerySyncResult(query, UserDefinedSymbolsListGetter);
        }

        /// <summary>
        /// Deletes the specified formula (UDF)
        /// </summary>
        /// <param name="formulaName">Formula (UDF) name to delete</param>
        /// <param name="visibility">Visibility/scope for formula</param>
        /// <param name="scriptId"><see cref="Suid?"><c>ScriptId</c></see> of the formula (UDF) that uniquely identifies it within the backend database.</param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> DeleteFormula(string formulaName, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            var query = MarketScriptQueries.DeleteFormula(_avalancheConnection, formulaName, visibility, scriptId);
            query.ResponseReceived += _ =>
            {
                if (query.DownloadStatus == DownloadStatus.Completed)
                {
                    ClearUdfCache(formulaName);
                    RefreshCurveFormulasIfNeeded(formulaName);
                }
            };
            return new MarketScriptQuerySyncResult(query, UserDefinedSymbolsListGetter);
        }
        #endregion

        #region Symbol Tree Service 
        /// <summary>
        /// Sets the <see cref="ISymbolTreeNode"/> in the root tree for each mode.
        /// </summary>
        /// <param name="isCurveTreeMode">Flag to determine if the given root is for curve mode.</param>
        /// <param name="root">Subtree root that can be <c>null</c></param>
        void SymbolTreeServiceFacet.SetUserDefinedSubTreeRoot(bool isCurveTreeMode, ISymbolTreeNode root)
        {
            if (root != null)
            {
                if (isCurveTreeMode)
                {
                    _userDefinedCurveSubtreeRoot = root;
                }
                else
                {
                    _userDefinedSymbolSubtreeRoot = root;
                }
            }
        }

        #endregion

        #region UDF Folder Path
        /// <summary>
        /// Gets the named folders for the specified parent folder Guid
        /// </summary>
        /// <param name="parentFolderId">Parent folder Guid</param>
        /// <returns></returns>
        public GetUserDefinedFormulaFolderResult GetFolders(Suid? parentFolderId)
        {
            return new GetMarketScriptFolderQuerySyncResult(MarketScriptQueries.GetFolders(_avalancheConnection, parentFolderId));
        }
        #endregion

        #region UDF Folders
        /// <summary>
        /// Creates a new UDF symbol folders or/and subfolders.
        /// </summary>
        /// <param name="folderName">Name of the folder to create</param>
        /// <param name="description">Description of the folder to create</param>
        /// <param name="parentFolderId">The parent folder Guid in which the folder will be created.<br></br> Note: if parentFolderId not provided then folder will be created in root level</param>
        /// <param name="visibility">Visibility/scope for folder</param>
        /// <returns></returns>
        UserDefinedFormulaOperationResult<Suid?> UserDefinedSymbolsFacet.CreateFolder(string folderName, string description, Suid? parentFolderId, UserDefinedFormulaVisibility visibility)
        {
            return new MarketScriptFolderEditResult(MarketScriptQueries.CreateFolder(_avalancheConnection, folderName, description, parentFolderId, visibility));
        }

        /// <summary>
        /// Modifies the folder
        /// </summary>
        /// <param name="folderId">Folder Guid to modify</param>
        /// <param name="newFolderName">New Folder name</param>
        /// <param name="newDescription">New description</param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<Suid?> ModifyFolder(Suid folderId, string newFolderName, string newDescription)
        {
            return new MarketScriptFolderEditResult(MarketScriptQueries.ModifyFolder(_avalancheConnection, folderId, newFolderName, newDescription));
        }

        /// <summary>
        /// Renames the folder
        /// </summary>
        /// <param name="folderId">Folder Guid to rename</param>
        /// <param name="newFolderName">The folder name to rename to</param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> RenameFolder(Suid folderId, string newFolderName)
        {
            return new MarketScriptQuerySyncResult(MarketScriptQueries.RenameFolder(_avalancheConnection, folderId, newFolderName));
        }

        /// <summary>
        /// Moves the folder to another folder
        /// </summary>
        /// <param name="folderId">Folder Guid to move</param>
        /// <param name="newParentFolderId">The parent folder Guid in which the current folder will move to. <br></br> Note: if newParentFolderId not provided then folder will be moved/relocated in root level</param>
        /// <returns></returns>
        public UserDefinedFormulaOperationResult<bool?> MoveFolder(Suid folderId, Suid? newParentFolderId)
        {
            return new MarketScriptQuerySyncResult(MarketScriptQueries.MoveFolder(_avalancheConnection, folderId, newParentFolderId));
        }

        /// <summary>
        /// Deletes the specified folder
        /// </summary>
        /// <param name="folderId">Folder Guid to delete</param>
        /// <param name="deleteAll"><see cref="bool"><c>True</c></see> to delete all subfolders and its formulas in it, else <c>False</c></param> 
        /// <returns></returns>
        UserDefinedFormulaOperationResult<bool?> UserDefinedSymbolsFacet.DeleteFolder(Suid folderId, bool deleteAll)
        {
            return new MarketScriptQuerySyncResult(MarketScriptQueries.DeleteFolder(_avalancheConnection, folderId, deleteAll), UserDefinedSymbolsListGetter);
        }

        /// <summary>
        /// Gets the Folder name/Path of the specified symbol
        /// </summary>
        /// <param name="symbolName"></param>
        /// <returns></returns>
        public DisposableLiveList<string> GetLocalSymbolTreePath(string symbolName)
        {
            var query = DefaultLiveList.FromQuery(() => AvalancheQueries.GetSymbolPathLocal(_avalancheConnection).Where(row => row.Symbol == symbolName).Select(row => row.Treepath));
            return new SynchronizedLiveListView<string>(query, query.Dispose);
        }
        #endregion

        #region Exchange Rate Sources

        public LiveList<ExchangeRateSource> SupportedExchangeRateSources => _exchangeRateSources.Value;

        #endregion

        #region Curve Value Types

        public LiveList<CurveValueType> SupportedCurveValueTypes => _curveValueTypes.Value;

        #endregion

        #region Alerts

        public IEnumerable<Field> AvailableFields => AlertsFields.AvailableFields;

        public Field DefaultField => AlertsFields.DefaultField;

        public LiveList<PriceAlert> PriceAlerts => _priceAlerts.Value;

        public Task<SynchronizationStatus> Save(PriceAlert alert)
        {
            return _priceAlertsList.Value.Save(alert);
        }

        public Task<SynchronizationStatus> Remove(Guid id)
        {
            return _priceAlertsList.Value.Remove(id);
        }

        public AlertSubscription Subscribe(PriceAlert alert)
        {
            return new DefaultAlertSubscription(this, alert);
        }

        #endregion

        #region Permissions

        public LiveMap<string, Exchange> EnabledExchanges => _enabledExchanges.Value;

        public LiveMap<string, Exchange> AllExchanges => _allExchanges.Value;

        public LiveMap<string, DataProvider> EnabledDataProviders => _dataProviders.Value;

        public LiveMap<string, DataProvider> AllDataProviders => _permissionedDataProviders.Value;

        public LiveMap<string, string> PermissionedComponents => _enabledComponents.Value;

        #endregion

        #region Indexers

        public ExchangesIndexer GetIndexer()
        {
            return _exchangesIndexer.GetIndexer();
        }

        public IDataProvidersIndexer GetDataProvidersIndexer()
        {
            return _dataProvidersIndexer.GetIndexer();
        }

        #endregion

        #region Forward Curves

        public CurveDates GetCurveDates(string symbol)
        {
            if (ForwardCurveHelpers.IsDataVeldeliaRoot(symbol))
            {
                return _curveDatesHub.GetCurveDates(symbol, SyncContextKey.Current);
            }
            return CurveFacetHelpers.GetEmptyCurveDates(symbol);
        }

        Quote CurveFacet.GetQuote(SymbolEntity symbolEntity)
        {
            if (!ForwardCurveHelpers.IsDataVeldeliaRoot(symbolEntity?.Expression))
            {
                return new EmptyQuote(symbolEntity != null ? SymbolEntityRendering.TryRender(symbolEntity, null) : null, SynchronizationStatus.Failed, null);
            }
            return _curveQuotesTimedCache.GetOrAdd(GetSymbolEntityKey(symbolEntity),
                (key, onReleasedCallback, releasingCallback) => new CurveCountedQuote(_connection, this, key.Clone(), onReleasedCallback, releasingCallback));
        }

        #endregion

        #region Change Password

        [Obsolete("This constructor is insecure. Use overload that accepts SecureString arguments instead.")]
        public PasswordChangeResult ChangePassword(string service, string oldPassword, string newPassword)
        {
            if (service != "BraveTia")
            {
                return null;
            }
            return new ChangePasswordResult(_connection, oldPassword, newPassword);
        }

        public PasswordChangeResult ChangePassword(string service, SecureString oldPassword, SecureString newPassword)
        {
            if (service != "BraveTia")
            {
                return null;
            }
            return new ChangePasswordResult(_connection, oldPassword, newPassword);
        }

        #endregion

        #region Status

        public bool AllOk => _connected;

        public string ErrorMessage => null;

        public event Action<ReconnectReason> StatusChanged;

        public event Action<string, bool> EnvironmentChanged;

        public event Action<Exception> ServerUnreachable;

        #endregion

        #region quotes

        public Quote GetQuote(string symbol)
        {
            return GetQuote(new SingleSymbolEntity(symbol));
        }

        public Quote GetQuote(SymbolEntity symbolEntity)
        {
            return _quotesTimedCache.GetOrAdd(GetSymbolEntityKey(symbolEntity),
                (key, onReleasedCallback, releasingCallback) => new SymbolCountedQuote(_connection, this, key.Clone(), onReleasedCallback, releasingCallback));
        }

        private SymbolEntity GetSymbolEntityKey(SymbolEntity symbolEntity)
        {
            symbolEntity = symbolEntity.Clone();
            (symbolEntity as ParametrizedSymbolEntity)?.StripInsignificantParameters();
            return symbolEntity;
        }

        public IEnumerable<Field> QuoteFields => SymbolCountedQuote.AllFields;

        ReadOnlyArray<QuoteViewColumnSpec> QuoteFacet.DefaultColumns => DynamicQuoteHub.DefaultColumns;

        Quote DynamicQuoteFacet.GetQuote(SymbolEntity symbolEntity)
        {
            lock (_dynamicQuotesCache)
            {
                var key = GetSymbolEntityKey(symbolEntity);
                if (_dynamicQuotesCache.TryGetValue(key, out var hub))
                {
                    return hub.GetQuote();
                }
                hub = new DynamicQuoteHub(this, _dynamicQuoteFieldInfoCache, _connection, key, () =>
                {
                    lock (_dynamicQuotesCache)
                        _dynamicQuotesCache.Remove(key);
                }, null, null);
                _dynamicQuotesCache.Add(key, hub);
                return hub.GetQuote();
            }
        }

        ReadOnlyArray<QuoteViewColumnSpec> DynamicQuoteFacet.DefaultColumns => DynamicQuoteHub.DefaultColumns;

        public Quote GetHistoricQuote(string symbol, Date? date)
        {
            if (date.HasValue)
            {
                return _historicQuotesTimedCache.GetOrAdd(new HistoricQuoteKey(symbol, date.Value),
                    (key, onReleasedCallback, releasingCallback) => new HistoricCountedQuote(_connection, key.Symbol, key.Date, onReleasedCallback, releasingCallback));
            }
            return GetQuote(symbol);
        }

        #endregion
    }
}
