/*
 * Provides the base for symbol tree branches identified by a Suid, which load their children
 * asynchronously and keep them current. ChildrenAreNeeded queues FetchChildren on the sync
 * context, and FetchChildren runs once until an error retry resets its guard. The load waits for
 * the enabled-exchanges map to become stable, runs the subclass's GetChildren on a worker, and
 * handles the response back on the synchronization context. There, MakeLeaf and MakeNode turn each
 * item into a leaf or a branch. A successful load arms a delayed refresh that reloads only when
 * the service reports a newer update time, and errors set the Error state and schedule a retry.
 */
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
using static Ellevo.Data.SymbolTreeNodeAttributes;

namespace Ellevo.Data.TorriRix
{
    internal abstract class SuidIdSymbolTreeNodeBase : SymbolTreeNodeBase, IRefreshable,
        WithId, WithExplicitRefresh, WithDescription
    {
        /// <summary>
        /// The root constructor fixes this to "1"; child nodes parse it from the query id.
        /// Subclasses may replace it through the protected setter.
        /// </summary>
        private Suid? _id;
        private Suid? _parentId;
        private readonly string _namespace;
        private readonly string _description;
        private readonly bool _isUserPermissioned;
        private readonly bool _tableSupported;
        private readonly UserDefinedFormulaVisibility? _visibility;
        /// <summary>
        /// Both constructors throw if this map is null. It is read through Value, and that value is
        /// handed to the leaf and node factories.
        /// </summary>
        protected readonly PerThreadLiveMap<string, Exchange> _enabledExchanges;

        protected readonly SymbolTreeService _service;
        /// <summary>
        /// After a successful load this holds the local time, and after a refresh it holds the
        /// server's DateUpdated. HandleRefresh compares it with the server value to decide whether
        /// a reload is needed.
        /// </summary>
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

        /// <summary>
        /// The timer is created lazily on first use, so a node that never fails never allocates it,
        /// and every error retry reuses the same instance.
        /// </summary>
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

        /// <summary>
        /// Created lazily like ErrorHandlingTimer, but with a delay ten times as long. Both
        /// successful loads and refresh checks use it to schedule the next RefreshTree.
        /// </summary>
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

        /// <summary>
        /// Only Public visibility allows creating formulas and folders; a null visibility (the
        /// root, or no value supplied) and Private both give false.
        /// </summary>
        public override bool CanCreateFormula => _visibility == UserDefinedFormulaVisibility.Public;

        public override bool CanCreateFolder => _visibility == UserDefinedFormulaVisibility.Public;

        public override UserDefinedFormulaVisibility? UdfVisibility => _visibility;

        /// <summary>
        /// The root constructor sets id "1", no parent, user permission granted, no table support,
        /// no visibility and the description "root", and it leaves the namespace null.
        /// </summary>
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

        /// <summary>
        /// For child nodes, table support is true only when the value is exactly 1, so null, 0 or 2
        /// all give false. A null visibility stays null, the numeric value of Public becomes
        /// Public, and any other integer becomes Private.
        /// </summary>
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
                copyrightLink: copyright
            )
        {
            // This null check runs only after the base constructor has already been called with
            // the other arguments.
            if (enabledExchanges == null)
                throw new ArgumentNullException(nameof(enabledExchanges));

            _id = Suid.FromString(id);
            _service = service;
            _parentId = Suid.FromString(parentId);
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

        /// <summary>
        /// Builds a leaf from one query item, with two outcomes. An item whose Category is
        /// "UdfSymbol" becomes a UserDefinedFormulaLeaf; its parent id comes from the item's
        /// ParentFolderId rather than the parentId argument, and its id comes from OriginalId. Any
        /// other item becomes a TreeLeaf.
        /// </summary>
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
                    nameSpace: result.Namespace,
                    definition: result.Formula,
                    syntax: result.SyntaxVersion,
                    visibility: result.Visibility,
                    tableSupported: result.TableSupported == 1,
                    description: result.Description,
                    folderPath: result.Folder,
                    parentId: Suid.FromString(result.ParentFolderId),
                    originalParentId,
                    id: Suid.FromString(result.OriginalId),
                    nodeAttributes: attributes
                )
                {
                    Symbol = result.Name,
                };

                return udf;
            }

            // The leaf is editable only for ReadAndWrite permission. The first listed exchange
            // becomes ExchangeCode and the remaining ones become AltExchanges. For example,
            // ["A","B","C"] gives "A" with ["B","C"], while a single exchange leaves no
            // alternates. The description is trimmed, and null fields stay null.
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

        /// <summary>
        /// The checks run in a fixed order, so a DataHub attribute wins over a Local one. A DataHub
        /// node is permitted unless the permission is None, and a Local node is always permitted.
        /// Any other node is permitted when the item lists no exchanges or when at least one listed
        /// exchange is enabled. For example, ["X","Y"] with only "Y" enabled gives true.
        /// </summary>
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

        /// <summary>
        /// Used on its own, a null array gives true while an empty array gives false, because the
        /// loop never runs. GetPermissions handles both cases before it calls this method.
        /// </summary>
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

        /// <summary>
        /// Serves as the projection target of DefaultLeafSelector; any field the selector does not
        /// assign keeps its default value.
        /// </summary>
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

        /// <summary>
        /// Both a missing value and the fixed sentinel date in this code come back as null, so the
        /// two cases cannot be told apart downstream.
        /// </summary>
        public static DateTime? CleanExpirationDate(DateTime? expirationDate)
        {
            return expirationDate == null || expirationDate.Value == new DateTime(1900, 1, 1)
                ? (DateTime?) null
                : expirationDate;
        }

        /// <summary>
        /// Projects AvalancheKnownFields into AvalancheSymbolTreeResult, cleans the expiration date
        /// and casts TradeSession to int?. SymbolTreeId, Exchanges, IsSymbol, Proprietary,
        /// ContractDate, SecurityTypes and DataProviders are not set here.
        /// </summary>
        protected static Expression<Func<AvalancheKnownFields, AvalancheSymbolTreeResult>> DefaultLeafSelector { get; }
            = c => new AvalancheSymbolTreeResult
            {
                Description = c.Description,
                Symbol = c.Symbol,
                Currency = c.Currency,
                LotUnits = c.LotUnits,
                ConversionFactor = c.ConversionFactor,
                ExpirationDate = CleanExpirationDate(c.ExpirationDate),
                SecurityType = c.SecurityType,
                StrikePrice = c.StrikePrice,
                OptionRoot = c.OptionRoot,
                Underlier = c.Underlier,
                PutCall = c.PutCall,
                Session = (int?)c.TradeSession,
                FidGroup = c.FidGroup
            };

        /// <summary>
        /// This call only queues the work, so the load itself always starts on the sync context.
        /// </summary>
        public override void ChildrenAreNeeded()
        {
            SyncContext.Enqueue(FetchChildren);
        }

        /// <summary>
        /// Set once a load has started, and cleared again only by the error-retry callbacks. While
        /// it is false, Refresh and ExplicitRefresh do nothing.
        /// </summary>
        protected bool _childrenRequestedPreviously;

        protected void FetchChildren()
        {
            // Repeat calls do nothing, so several ChildrenAreNeeded requests lead to one load.
            if (_childrenRequestedPreviously)
                return;

            _childrenRequestedPreviously = true;
            ChangeState(SynchronizationStatus.InProgress);
            FetchChildrenOverride();
        }

        protected virtual void FetchChildrenOverride()
        {
            // By default the load waits for stable enabled exchanges and then runs the
            // parameterless FetchChildNodes.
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

        /// <summary>
        /// Handles a response: items with IsSymbol go to MakeLeaf and all others go to MakeNode,
        /// and a null result drops the item, which lets subclasses filter. The new arrays replace
        /// the node's children. The local time is then recorded and the refresh timer is armed. An
        /// Error status sets a message with the id and the server text, or "&lt;n/a&gt;" when there
        /// is none, and the retry clears the guard so that FetchChildren loads again.
        /// </summary>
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

        /// <summary>
        /// Runs as the continuation of the GetChildren task on the synchronization context. A
        /// completed task with a Done result is processed and then disposed, while a faulted task
        /// or an Error result sets Error and schedules the retry. The return value is always true.
        /// </summary>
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
                                  "; with message: " + (response.Exception?.InnerException?.Message ?? response.Result.ErrorMessage ?? "<n/a>")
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
            // The exchange map is read here, on the calling thread, and captured for the
            // continuation. TaskScheduler.FromCurrentSynchronizationContext needs a current
            // synchronization context and throws InvalidOperationException without one.
            var exchanges = _enabledExchanges?.Value;
            TaskEx.Run(GetChildren)
                .ContinueWith(response => HandleStatusForGetSymbolTreeBranch(response, exchanges),
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Changes to properties other than the status are ignored. Once the map becomes stable,
        /// the handler removes itself before fetching, so the fetch runs only once. On error it
        /// sets the Error state but stays subscribed, so a later stable status still triggers the
        /// fetch.
        /// </summary>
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
            // If the map is already stable, the fetch runs at once. Otherwise the node shows Error
            // or InProgress and waits for the map's status to change.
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

                // The handler is declared as null first so that the lambda can refer to itself
                // when it unsubscribes.
                PropertyChangedEventHandler handler = null;
                handler = (sender, args) =>
                    OnEnabledExchangesPropertyChanged((LiveMap<string, Exchange>) sender, args, handler,
                        nodesFetcher);
                enabledExchanges.PropertyChanged += handler;
            }
        }

        /// <summary>
        /// Decides whether to reload after a status check. A reload happens when the server's
        /// DateUpdated is non-null and later than the stored time, or when no time is stored yet.
        /// For example, stored T1 and server T2 later than T1 trigger a reload, and T2 is then
        /// stored. An equal, earlier or null server time sets Done and re-arms the timer. A fault
        /// or an Error status sets Error, re-arms the timer and returns false. Any other task
        /// status only sets Done.
        /// </summary>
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
                    RefreshTimer.Execute(() =>
                    {
                        RefreshTree(_timeStampForRefresh);
                    });
                }

                return true;
            }

            if (newTimeStampResponse.Status == TaskStatus.Faulted ||
                (newTimeStampResponse.Status == TaskStatus.RanToCompletion &&
                 newTimeStampResponse.Result.Status == SynchronizationStatus.Error))
            {
                ChangeState(SynchronizationStatus.Error, "Error getting branch refresh status");
                RefreshTimer.Execute(() =>
                {
                    RefreshTree(_timeStampForRefresh);
                });
                newTimeStampResponse.Dispose();
                return false;
            }

            ChangeState(SynchronizationStatus.Done);
            return false;
        }

        private void FetchChildNodes(DateTime? prevTimeStamp)
        {
            // Local nodes never refresh through this path.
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
            // The node must have an id here, since Value is read on Id.
            var timeStampResponse = await _service.GetTreeStatus(Id.Value);
            return timeStampResponse;
        }

        protected void RefreshTree(DateTime? prevTimeStamp = null)
        {
            FetchChildNodes(prevTimeStamp);
        }

        /// <summary>
        /// Only a node that has loaded at least once is refreshed. The refresh waits for stable
        /// exchanges and then goes through the status check.
        /// </summary>
        private void RefreshIfNeeded()
        {
            if (_childrenRequestedPreviously)
            {
                Action getNodes = () => { FetchChildNodes(_timeStampForRefresh); };

                FetchEnabledExchanges(getNodes);
            }
        }

        /// <summary>
        /// Forces a full reload with no status check, queued on the sync context. Before the first
        /// load it does nothing.
        /// </summary>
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
            // The check always runs on the sync context, never on the caller's thread.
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
