using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
    internal abstract class SuidIdSymbolTreeNodeBase : SymbolTreeNodeBase, IRefreshable,
        WithId, WithExplicitRefresh, WithDescription
    {
        private Suid? _id;
        private Suid? _parentId;
        private readonly string _namespace;
        private readonly string _description;
        private readonly bool _isUserPermissioned;
        private readonly bool _tableSupported;
        private readonly UserDefinedFormulaVisibility? _visibility;
        protected readonly PerThreadLiveMap<string, Exchange> _enabledExchanges;

        protected readonly SymbolTreeService _service;
        private DateTime? _timeStampForRefresh;

        public SymbolTreeService SymbolTreeService => _service;

        public Suid? Id
        {
            get => _id;
            protected set => _id = value;
        }

        public Suid? ParentId
        {
            get => _parentId;
            protected set => _parentId = value;
        }

        public string Description => _description;

        public string Namespace => _namespace;

        protected PerThreadLiveMap<string, Exchange> EnabledExchanges => _enabledExchanges;

        private ExecuteLater _errorHandlingTimer;

        protected ExecuteLater ErrorHandlingTimer
        {
            get
            {
                if (_errorHandlingTimer == null)
                {
                    _errorHandlingTimer = new ExecuteLater(30000);
                }

                return _errorHandlingTimer;
            }
        }

        private ExecuteLater _refreshTimer;

        protected ExecuteLater RefreshTimer
        {
            get
            {
                if (_refreshTimer == null)
                {
                    _refreshTimer = new ExecuteLater(300000);
                }

                return _refreshTimer;
            }
        }

        public override bool IsUserPermissioned => _isUserPermissioned;

        public override bool TableSupported => _tableSupported;

        public override bool CanCreateFormula => _visibility == UserDefinedFormulaVisibility.Public;

        public override bool CanCreateFolder => _visibility == UserDefinedFormulaVisibility.Public;

        public override UserDefinedFormulaVisibility? UdfVisibility => _visibility;

        protected SuidIdSymbolTreeNodeBase
        (
            IAvalancheConnection avalancheConnection,
            MarketConnection connection,
            ThreadPoolSynchronizationContext syncContext,
            PerThreadLiveMap<string, Exchange> enabledExchanges,
            SymbolTreeService service
        )
            : base
            (
                avalancheConnection: avalancheConnection,
                connection: connection,
                syncContext: syncContext
            )
        {
            if (enabledExchanges == null)
                throw new ArgumentNullException(nameof(enabledExchanges));

            _id = Suid.FromString("1"); // the root
            _service = service;
            _parentId = null;
            _isUserPermissioned = true;
            _enabledExchanges = enabledExchanges;
            _tableSupported = false;
            _visibility = null;
            _description = "root";
        }

        protected SuidIdSymbolTreeNodeBase
        (
            IAvalancheConnection avalancheConnection,
            MarketConnection connection,
            ISymbolTreeNode parent,
            string id,
            string parentId,
            string originalId,
            string name,
            string description,
            bool isUserPermissioned,
            PerThreadLiveMap<string, Exchange> enabledExchanges,
            ThreadPoolSynchronizationContext syncContext,
            HashSet<string> exchanges,
            HashSet<string> securityTypes,
            HashSet<string> dataProviders,
            string nameSpace,
            int? visibility,
            int? tableSupported,
            string copyright,
            SymbolTreeService service
        )
            : base
            (
                avalancheConnection: avalancheConnection,
                connection: connection,
                parent: parent,
                name: name,
                syncContext: syncContext,
                originalId: originalId,
                exchanges: exchanges,
                securityTypes: securityTypes,
                dataProviders: dataProviders,
                copyright: copyright
            )
        {
            if (enabledExchanges == null)
                throw new ArgumentNullException(nameof(enabledExchanges));

            _id = id;
            _service = service;
            _parentId = parentId;
            _isUserPermissioned = isUserPermissioned;
            _enabledExchanges = enabledExchanges;
            _namespace = nameSpace;
            _description = description;
            _tableSupported = tableSupported == 1;
            _visibility = visibility == null
                ? (UserDefinedFormulaVisibility?) null
                : ((int) visibility == (int) UserDefinedFormulaVisibility.Public
                    ? UserDefinedFormulaVisibility.Public
                    : UserDefinedFormulaVisibility.Private);
        }

        static SuidIdSymbolTreeNodeBase()
        {
            var avalanche = AvalancheKnownFields.Default;
            var leafFields = AvalancheKnownFields.Default;
            var nodeSecurityTypeSymbolTreeId = avalanche.Get(2418);
            var dataProviderId = avalanche.Get(Fields.DataProviderId);
            var isSymbol = avalanche.Get(6115);
            var folder = avalanche.Get(6264);
            var exchanges = avalanche.Get(SymbolTreeBranchFields.Exchanges);
            var description = avalanche.Get(6263);
            var symbol = avalanche.Get(6110);
            var expirationDate = leafFields.Get(6120);
            var maturityDate = leafFields.Get(20);
            var typeOrAsset = leafFields.Get(6118);
            var securityType = leafFields.Get(SecurityFields.SecurityType);
            var proprietary = leafFields.Get(Fields.Proprietary);
            var strikePrice = leafFields.Get(6127);
            var optionRoot = leafFields.Get(6126);
            var underlier = leafFields.Get(6124);
            var putOrCallFlag = leafFields.Get(Fields.PutOrCall);
            var session = leafFields.Get(ExchangeFields.TradeSessionCode);
            var height = avalanche.Get(SymbolTreeBranchFields.Height);
            var displayDate = leafFields.Get(6143);
            var chainType = leafFields.Get(SymbolTreeFields.ChainType);
            var attributes = AvalancheKnownFields.Default;
            var permissionTypeField = attributes.Get(SymbolTreeFields.PermissionType);
            var isLocalSymbolNode = attributes.Get(SymbolTreeFields.LocalSymbol);
            var isDataHubSymbolNode = attributes.Get(SymbolTreeFields.DataHubSymbol);
            var turid = attributes.Get(6110);
            var optionEmbeddedSymbolTag = attributes.Get(6116);
            var laptTag = attributes.Get(Fields.LaptTag);
            var dataProviderIdField = attributes.Get(Fields.DataProviderId);

            AvalancheKnownField.Field[] leafSelectorFields =
            {
                nodeSecurityTypeSymbolTreeId, dataProviderId, isSymbol, exchanges, description, symbol, expirationDate,
                maturityDate, typeOrAsset, securityType, proprietary, strikePrice, optionRoot, underlier,
                putOrCallFlag, session, height, displayDate, chainType, permissionTypeField, isLocalSymbolNode,
                isDataHubSymbolNode, turid, optionEmbeddedSymbolTag, laptTag, dataProviderIdField
            };

            var leafSelector = DynamicAvalancheRequestHelpers.MakeIncludeOnlyExpression<AvalancheKnownFields,
                AvalancheSymbolTreeResult>(c =>
                new AvalancheSymbolTreeResult
                {
                    SymbolTreeId = nodeSecurityTypeSymbolTreeId.From(c),
                    DataProviders = dataProviderId.From(c),
                    IsSymbol = isSymbol.From(c),
                    Exchanges = exchanges.From(c),
                    Description = description.From(c),
                    Symbol = symbol.From(c),
                    ExpirationDate = typeOrAsset.From(c) == symbol.From(c)
                        ? (CleanExpirationDate(maturityDate.From(c) ?? expirationDate.From(c)))
                        : null,
                    SecurityTypes = securityType.From(c),
                    Proprietary = proprietary.From(c),
                    StrikePrice = strikePrice.From(c),
                    OptionRoot = optionRoot.From(c),
                    Underlier = underlier.From(c),
                    PutCall = putOrCallFlag.From(c),
                    Session = session.From(c),
                    DisplayDate = displayDate.From(c),
                    FidGroup = chainType.From(c)
                },
                leafSelectorFields
            );
            DefaultLeafSelector = leafSelector;
            var selectorFields = new[]
            {
                nodeSecurityTypeSymbolTreeId, exchanges, height, description, isSymbol, folder, permissionTypeField,
                isLocalSymbolNode, isDataHubSymbolNode, securityType, dataProviderId, turid, optionEmbeddedSymbolTag,
                laptTag
            };

            var selector = DynamicAvalancheRequestHelpers.MakeIncludeOnlyExpression<AvalancheKnownFields,
                TreeItem>(c =>
                new TreeItem
                {
                    Exchange = exchanges.From(c),
                    Height = height.From(c),
                    Description = description.From(c),
                    IsSymbol = isSymbol.From(c) ?? false,
                    IsFolder = folder.From(c) ?? false,
                    SecurityType = securityType.From(c),
                    DataProvider = dataProviderId.From(c),
                    Url = turid.From(c),
                    OptionEmbedded = laptTag.From(c)
                },
                selectorFields
            );
            DefaultSelector = selector;
        }

        protected static SymbolTreeLeaf MakeLeafFromQueryResult
        (
            TreeItem result,
            Suid? parentId,
            Suid? originalParentId,
            LiveMap<string, Exchange> enabledExchanges,
            ReadOnlyArray<SymbolTreeNodeAttribute> attributes
        )
        {
            var allowed = GetPermissions(attributes, result.Exchange, enabledExchanges, result.PermissionType);
            var isUdfLeaf = result.Category == "UdfSymbol";
            if (isUdfLeaf)
            {
                var udf = new UserDefinedFormulaLeaf
                (
                    @namespace: result.Namespace,
                    function: result.Formula,
                    syntaxVersion: result.SyntaxVersion,
                    visibility: result.Visibility,
                    tableSupported: result.TableSupported == 1,
                    description: result.Description,
                    folder: result.Folder,
                    parentFolderId: result.ParentFolderId,
                    originalParentId,
                    originalId: result.OriginalId,
                    attributes: attributes
                )
                {
                    Symbol = result.Name,
                };

                return udf;
            }

            var leaf = new TreeLeaf
            (
                isUserPermissioned: allowed,
                parentId: parentId.HasValue ? (string) parentId.Value : null,
                nodeAttribute: attributes,
                isEditable: result.PermissionType == PermissionType.ReadAndWrite,
                isTableSupported: result.TableSupported == 1,
                copyright: result.Url
            )
            {
                Symbol = result.Name,
                Description = result.Description?.Trim(),
                ExchangeCode = result.Exchange?.FirstOrDefault(),
                AltExchanges = result.Exchange?.SubArray(1).NullIfEmpty(),
                ExpirationDate =
                    result.ExpirationDate == null ? (Date?) null : (Date) result.ExpirationDate.Value,
                SecurityType = result.SecurityType?.FirstOrDefault(),
                ExchangeCurrency = result.Currency,
                LotUnit = result.LotUnits,
                ConversionFactor = result.ConversionFactor,
                Underlier = result.Underlier,
                OptionRoot = result.OptionRoot,
                PutCall = result.PutCall,
                TradeSession = Helpers.TryParseTradeSession(result.Session),
                DisplayDate = result.DisplayDate == null ? (Date?) null : (Date) result.DisplayDate.Value,
                StrikePrice = result.StrikePrice,
                FidGroup = result.FidGroup,
                DataProvider = result.DataProvider?.FirstOrDefault(),
            };
            return leaf;
        }

        protected static bool GetPermissions
        (
            ReadOnlyArray<SymbolTreeNodeAttribute> attributes,
            string[] exchanges,
            LiveMap<string, Exchange> enabledExchanges,
            PermissionType permissionType
        )
        {
            var isDataHubNode = attributes.Any(attribute => attribute is DataHubNodeAttribute);
            var isLocalNode = attributes.Any(attribute => attribute is LocalNodeAttribute);
            if (isDataHubNode)
            {
                return permissionType != PermissionType.None;
            }

            if (isLocalNode)
            {
                return true;
            }

            return exchanges.IsNullOrEmpty() || MatchesEnabledExchanges(exchanges, enabledExchanges);
        }

        protected static bool MatchesEnabledExchanges(string[] exchanges, LiveMap<string, Exchange> enabledExchanges)
        {
            if (exchanges == null)
                return true;

            for (var i = 0; i < exchanges.Length; ++i)
            {
                if (enabledExchanges.ContainsKey(exchanges[i]))
                    return true;
            }

            return false;
        }

        protected sealed class AvalancheSymbolTreeResult
        {
            public int? SymbolTreeId;
            public string Description;
            public string Symbol;
            public string[] Exchanges;
            public string Currency;
            public string LotUnits;
            public double? ConversionFactor;
            public DateTime? ExpirationDate;
            public string SecurityType;
            public bool IsSymbol;
            public bool Proprietary;
            public double? StrikePrice;
            public DateTime? ContractDate;
            public string OptionRoot;
            public string Underlier;
            public string PutCall;
            public int? Session;
            public string[] SecurityTypes;
            public string[] DataProviders;
            public string FidGroup;
        }

        public static DateTime? CleanExpirationDate(DateTime? expirationDate)
        {
            return expirationDate == null || expirationDate.Value == new DateTime(1900, 1, 1)
                ? (DateTime?) null
                : expirationDate;
        }

        protected static Expression<Func<AvalancheKnownFields, TreeItem>> DefaultSelector { get; }

        protected static Expression<Func<AvalancheKnownFields, AvalancheSymbolTreeResult>> DefaultLeafSelector { get; }

        public override void ChildrenAreNeeded()
        {
            SyncContext.Enqueue(FetchChildren);
        }

        protected bool _childrenRequestedPreviously;

        protected void FetchChildren()
        {
            if (_childrenRequestedPreviously)
                return;

            _childrenRequestedPreviously = true;
            ChangeState(SynchronizationStatus.InProgress);
            FetchChildrenOverride();
        }

        protected virtual void FetchChildrenOverride()
        {
            FetchEnabledExchanges(FetchChildNodes);
        }

        protected abstract SymbolTreeLeaf MakeLeaf(TreeItem result, LiveMap<string, Exchange> enabledExchanges);

        protected abstract SuidIdSymbolTreeNodeBase MakeNode(TreeItem result,
            LiveMap<string, Exchange> enabledExchanges);

        protected abstract Task<TreeItemsResponse> GetChildren();

        /// <summary>
        ///     Allows existing node to be refreshed in its children's node list
        /// </summary>
        protected virtual void PreHandleGetSymbolTreeBranchResponse(IList<ISymbolTreeNode> newChildBranches,
            IList<SymbolTreeLeaf> newChildLeaves)
        {
        }

        private void OnResultsDownloaded(ISymbolTreeNode[] branches, SymbolTreeLeaf[] leaves)
        {
            ChangeState(
                newChildNodes: branches,
                newChildLeaves: leaves,
                status: SynchronizationStatus.Done,
                isDeferToStack: true
            );
        }

        protected void ProcessGetChildrenResponse(TreeItemsResponse result,
            DisposableLiveMap<string, Exchange> enabledExchanges)
        {
            ExceptionHelpers.ThrowIfNull(result, nameof(result));
            if (result.Status == SynchronizationStatus.Done)
            {
                var branches = new List<ISymbolTreeNode>(0);
                var leaves = new List<SymbolTreeLeaf>(0);
                PreHandleGetSymbolTreeBranchResponse(branches, leaves);

                foreach (var item in result.Items)
                {
                    if (item.IsSymbol)
                    {
                        var leaf = MakeLeaf(item, enabledExchanges);
                        if (leaf != null)
                        {
                            leaves.Add(leaf);
                        }
                    }
                    else
                    {
                        var node = MakeNode(item, enabledExchanges);
                        if (node != null)
                        {
                            branches.Add(node);
                        }
                    }
                }

                ChangeState(
                    newChildNodes: branches.ToArray(),
                    newChildLeaves: leaves.ToArray(),
                    status: SynchronizationStatus.Done,
                    isDeferToStack: true
                );

                _timeStampForRefresh = DateTime.Now;
                RefreshTimer.Execute(() => { RefreshTree(_timeStampForRefresh); });
            }

            if (result.Status == SynchronizationStatus.Error)
            {
                var id = Id;
                ChangeState(
                    status: SynchronizationStatus.Error,
                    errorMessage: "Error loading Symbol Tree branch ID=" +
                                  (id.HasValue ? (string) id.Value : null) + "; with message: " +
                                  (result.ErrorMessage ?? "<n/a>")
                );

                ErrorHandlingTimer.Execute(() =>
                {
                    _childrenRequestedPreviously = false;
                    FetchChildren();
                });
            }
        }

        protected bool HandleStatusForGetSymbolTreeBranch
        (
            Task<TreeItemsResponse> response,
            DisposableLiveMap<string, Exchange> enabledExchanges
        )
        {
            ExceptionHelpers.ThrowIfNull(response, nameof(response));
            if (response.Status == TaskStatus.RanToCompletion && response.Result.Status == SynchronizationStatus.Done)
            {
                try
                {
                    ProcessGetChildrenResponse(response.Result, enabledExchanges);
                }
                finally
                {
                    response.Dispose();
                }
            }

            if (response.Status == TaskStatus.Faulted || response.Result.Status == SynchronizationStatus.Error)
            {
                var id = Id;
                ChangeState(
                    status: SynchronizationStatus.Error,
                    errorMessage: "Error loading Symbol Tree branch ID=" + (id.HasValue ? (string) id.Value : null) +
                                  "; with message: " + (response.Exception.InnerException?.Message ?? "<n/a>")
                );

                ErrorHandlingTimer.Execute(() =>
                {
                    _childrenRequestedPreviously = false;
                    FetchChildren();
                });
            }

            return true;
        }

        private void FetchChildNodes()
        {
            var exchanges = _enabledExchanges?.Value;
            TaskEx.Run(GetChildren)
                .ContinueWith(response => HandleStatusForGetSymbolTreeBranch(response, exchanges),
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void OnEnabledExchangesPropertyChanged(LiveMap<string, Exchange> enabledExchanges,
            PropertyChangedEventArgs args, PropertyChangedEventHandler handler, Action nodesFetcher)
        {
            if (!NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, args, true))
                return;

            if (WithSynchronizationStatusHelpers.IsStable(enabledExchanges))
            {
                enabledExchanges.PropertyChanged -= handler;
                nodesFetcher();
            }
            else if (enabledExchanges.IsError())
            {
                ChangeState(SynchronizationStatus.Error,
                    enabledExchanges.ErrorMessage ?? "Internal error.");
            }
        }

        private void FetchEnabledExchanges(Action nodesFetcher)
        {
            var enabledExchanges = _enabledExchanges.Value;
            if (enabledExchanges.IsStable())
            {
                ChangeState(SynchronizationStatus.InProgress);
                nodesFetcher();
            }
            else
            {
                if (enabledExchanges.IsError())
                    ChangeState(SynchronizationStatus.Error,
                        enabledExchanges.ErrorMessage ?? "Internal error.");
                else
                    ChangeState(SynchronizationStatus.InProgress);

                PropertyChangedEventHandler handler = null;
                handler = (sender, args) =>
                    OnEnabledExchangesPropertyChanged((LiveMap<string, Exchange>) sender, args, handler,
                        nodesFetcher);
                enabledExchanges.PropertyChanged += handler;
            }
        }

        private bool HandleRefresh(Task<TreeItemsResponse> newTimeStampResponse)
        {
            if (newTimeStampResponse.Status == TaskStatus.RanToCompletion &&
                newTimeStampResponse.Result.Status == SynchronizationStatus.Done)
            {
                var newTimestamp = newTimeStampResponse.Result.DateUpdated;
                var prevTimeStamp = _timeStampForRefresh;
                if (newTimestamp != null &&
                    (prevTimeStamp == null || (DateTime.Compare((DateTime) prevTimeStamp, (DateTime) newTimestamp) < 0))
                )
                {
                    try
                    {
                        ChangeState(SynchronizationStatus.InProgress, "Initiated refresh.");
                        FetchChildrenOverride();
                    }
                    finally
                    {
                        ChangeState(SynchronizationStatus.Done);
                        _timeStampForRefresh = newTimestamp;
                        newTimeStampResponse.Dispose();
                    }
                }
                else
                {
                    ChangeState(SynchronizationStatus.Done);
                }

                return true;
            }

            if (newTimeStampResponse.Status == TaskStatus.Faulted)
            {
                ChangeState(SynchronizationStatus.Error, "Error getting branch refresh status");
                RefreshTimer.Execute(() =>
                {
                    RefreshTree(_timeStampForRefresh);
                });
                newTimeStampResponse.Dispose();
            }

            ChangeState(SynchronizationStatus.Done);
            return false;
        }

        private void FetchChildNodes(DateTime? prevTimeStamp)
        {
            if (WithNodeAttributesHelper.IsLocalNode(this))
            {
                return;
            }

            ChangeState(SynchronizationStatus.InProgress);

            // Datahub nodes and UDF nodes do not support TimeStampForRefresh
            if (WithNodeAttributesHelper.IsDataHubNode(this) || WithNodeAttributesHelper.IsUdfNode(this))
            {
                try
                {
                    FetchChildrenOverride();
                }
                finally
                {
                    ChangeState(SynchronizationStatus.Done);
                }
            }
            else
            {
                TaskEx.Run(GetNewTimeStamp)
                    .ContinueWith(HandleRefresh, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        private async Task<TreeItemsResponse> GetNewTimeStamp()
        {
            var timeStampResponse = await _service.GetTreeStatus(Id.Value);
            return timeStampResponse;
        }

        protected void RefreshTree(DateTime? prevTimeStamp = null)
        {
            FetchChildNodes(prevTimeStamp);
        }

        private void RefreshIfNeeded()
        {
            if (_childrenRequestedPreviously)
            {
                Action getNodes = () => { FetchChildNodes(_timeStampForRefresh); };

                FetchEnabledExchanges(getNodes);
            }
        }

        void WithExplicitRefresh.ExplicitRefresh()
        {
            if (_childrenRequestedPreviously)
            {
                ChangeState(SynchronizationStatus.InProgress);
                SyncContext.Enqueue(FetchChildrenOverride);
            }
        }

        void IRefreshable.Refresh()
        {
            SyncContext.Enqueue(RefreshIfNeeded);
        }

        private static readonly char[] __exchangesSeparator = {':'};
        private static readonly char[] __securityTypesSeparator = {':'};
        private static readonly char[] __dataProvidersSeparator = {':'};

        public override string ToString()
        {
            return Name;
        }
    }
}
