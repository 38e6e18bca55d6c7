/*
 * Builds the curve branch of the symbol tree from folder items returned by the symbol tree
 * service, one node per folder and leaves from the curve symbol query. The public constructor
 * makes the root, which holds the component enablements, the Data Hub flag and factories for the
 * local-curve and Data Hub subtrees. The private constructor makes children, which get null
 * factories and a fixed false flag, so only a root can attach those extra subtrees. Children are
 * loaded through GetChildren and then MakeNode or MakeLeaf. On the root, the UDF, local-curve and
 * Data Hub roots already among the children are put back at the front of each new branch list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Curve folder node keyed by a numeric id, where id "1" means the top of the tree, and
    /// refreshable through IRefreshable.
    /// </summary>
    internal class CurveTreeNode : SuidIdSymbolTreeNodeBase, IRefreshable
    {
        private readonly PerThreadLiveMap<string, string> _enabledComponents;
        private readonly Func<string> _ownerNamespaceGetter;
        private readonly Func<Func<SymbolTreeNodeBase>, LocalCurvesTreeRootNode> _localCurvesNodeGetter;
        private readonly Func<Func<SymbolTreeNodeBase>, DataHubCurvesTreeRootNode> _dataHubCurvesNodeGetter;
        private readonly SynchronizedResult<bool> _dataHubEnabled;
        private readonly CurveType _curveType;

        public CurveTreeNode(IAvalancheConnection avalancheConnection, MarketConnection connection, ThreadPoolSynchronizationContext syncContext, 
                             PerThreadLiveMap<string, Exchange> enabledExchanges, PerThreadLiveMap<string, string> enabledComponents, 
                             SynchronizedResult<bool> dataHubEnabled, Func<string> ownerNamespaceGetter, 
                             Func<Func<SymbolTreeNodeBase>, LocalCurvesTreeRootNode> localCurvesNodeGetter, Func<Func<SymbolTreeNodeBase>, DataHubCurvesTreeRootNode> dataHubCurvesNodeGetter, 
                             SymbolTreeService service, CurveType curveType = CurveType.None) : base(avalancheConnection, connection, syncContext, enabledExchanges, service)
        {
            _enabledComponents = enabledComponents;
            // A missing Data Hub flag becomes a fixed false result, so the enablement waiter
            // always has a second source and the Data Hub subtree stays off.
            _dataHubEnabled = dataHubEnabled ?? new StaticSynchronizedResult<bool>(false);
            _ownerNamespaceGetter = ownerNamespaceGetter;
            _localCurvesNodeGetter = localCurvesNodeGetter;
            _dataHubCurvesNodeGetter = dataHubCurvesNodeGetter;
            _curveType = curveType;
            // The root is marked as a non-symbol folder with category and subcategory both set to
            // "root".
            NodeAttributes = SymbolTreeNodeAttributes.GetAttributes(false, true, "root", "root");
        }

        private CurveTreeNode(IAvalancheConnection avalancheConnection, MarketConnection connection, ISymbolTreeNode parent, string id, 
                               string parentId, string originalId, string name, string description, bool isUserPermissioned, 
                               PerThreadLiveMap<string, Exchange> enabledExchanges, Func<string> ownerNamespaceGetter, ThreadPoolSynchronizationContext syncContext, 
                               ReadOnlyArray<SymbolTreeNodeAttribute> attributes, HashSet<string> exchanges, HashSet<string> securityTypes, HashSet<string> dataProviders, 
                               string nameSpace, int? visibility, int? tableSupported, string copyright, SymbolTreeService service, 
                               CurveType curveType = CurveType.None) : base(avalancheConnection, connection, parent, id, parentId, originalId, name, 
                                                                            description, isUserPermissioned, enabledExchanges, syncContext, exchanges, securityTypes, 
                                                                            dataProviders, nameSpace, visibility, tableSupported, copyright, service)
        {
            _ownerNamespaceGetter = ownerNamespaceGetter;
            _dataHubEnabled = new StaticSynchronizedResult<bool>(false);
            // Null factories make OnEnablementsResult skip the local-curve and Data Hub subtrees
            // for every node built here.
            _localCurvesNodeGetter = null;
            _dataHubCurvesNodeGetter = null;
            _curveType = curveType;
            NodeAttributes = attributes;
        }

        public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }

        /// <summary>
        /// Gives null for a missing id, otherwise the Suid's string form; GetCurveTreeBranch and
        /// GetChildLeaves depend on this string.
        /// </summary>
        private static string ToIdString(Suid? id) => id.HasValue ? (string)id.GetValueOrDefault() : null;

        [ExcludeFromCodeCoverage]
        protected override void FetchChildrenOverride()
        {
            // Only the root is forced to id 1 before fetching, so GetCurveTreeBranch turns its
            // request into the top-level query with a null id.
            if (Parent == null)
            {
                Id = Suid.FromString(1.ToString());
            }
            base.FetchChildrenOverride();
        }

        [ExcludeFromCodeCoverage]
        private void FetchEnablements()
        {
            // Waits on both the enabled components and the Data Hub flag, then reports to
            // OnEnablementsResult or OnEnablementsError.
            DualSyncStatusWaiter<LiveMap<string, string>, SynchronizedResult<bool>>.StartMonitoring(_enabledComponents.Value, _dataHubEnabled, OnEnablementsResult, OnEnablementsError);
        }

        [ExcludeFromCodeCoverage]
        private void OnEnablementsResult(LiveMap<string, string> enabledComponents, SynchronizedResult<bool> dataHubEnabled)
        {
            // The list is created lazily, so IsValueCreated later tells whether any extra subtree
            // was added; if none was, the children are left untouched.
            var lazyExtras = new Lazy<List<ISymbolTreeNode>>(()=> new List<ISymbolTreeNode>());
            // Component names are trimmed first, so " UDF " matches, but the match is
            // case-sensitive.
            if (enabledComponents.Items.Any(c => c.Trim() == "UDF"))
            {
                // The UDF subtree is filtered with FormulaUtilities.IsCurve, so it shows only
                // curve formulas.
                var udfNode = new UdfTreeRootNode(this, true, FormulaUtilities.IsCurve, _ownerNamespaceGetter);
                lazyExtras.Value.Add(udfNode);
            }

            if (_localCurvesNodeGetter != null)
            {
                var localCurvesNode = _localCurvesNodeGetter(()=>this);
                lazyExtras.Value.Add(localCurvesNode);
            }

            // The Data Hub subtree needs both a factory, which only the root has, and a true
            // enablement result.
            if (_dataHubCurvesNodeGetter != null && dataHubEnabled.Result)
            {
                var dataHubCurvesNode = _dataHubCurvesNodeGetter(()=>this);
                lazyExtras.Value.Add(dataHubCurvesNode);
            }

            if (lazyExtras.IsValueCreated)
            {
                var extraNodes = lazyExtras.Value.ToArray();
                var existingNodes = ChildBranches;
                if (existingNodes.IsEmpty())
                {
                    ChangeState(extraNodes, ChildLeaves);
                }
                else
                {
                    // Extra subtrees go after the branches already loaded, and the current leaves
                    // are kept as they are.
                    ChangeState(existingNodes.AppendToItems(extraNodes), ChildLeaves);
                }
            }
        }

        [ExcludeFromCodeCoverage]
        private bool OnEnablementsError(LiveMap<string, string> enabledComponents, SynchronizedResult<bool> dataHubEnabled)
        {
            // The components error is preferred, then the Data Hub error, then a fixed fallback
            // text.
            var errorMessage = enabledComponents.ErrorMessage ?? dataHubEnabled.ErrorMessage ?? "Unable to fetch enablement components.";
            ChangeState(SynchronizationStatus.Failed, errorMessage);
            return true; // we handle it by displaying the error message, not by leaving the node dataless.
        }

        [ExcludeFromCodeCoverage]
        private void SetSpecialSubtreeRoots(string subCategory, ISymbolTreeNode node)
        {
            // A node whose subcategory equals the user-defined identifier is registered with the
            // service facet as the user-defined subtree root.
            if (!string.IsNullOrEmpty(subCategory) && subCategory.Equals(SymbolTreeService.UserDefinedSubtreeRootIdentifier))
            {
                var symbolTreeService = DataSource.AsFacet<SymbolTreeServiceFacet>();
                symbolTreeService.SetUserDefinedSubTreeRoot(true, node);
            }
        }

        protected override void PreHandleGetSymbolTreeBranchResponse(IList<ISymbolTreeNode> newChildBranches, IList<SymbolTreeLeaf> newChildLeaves)
        {
            // Only a root that already has branches needs this step; on the first load there are
            // no special subtrees to keep.
            if ((Parent != null) || (ChildBranches.IsEmpty()))
            {
                return;
            }

            UdfTreeRootNode udfNode = null;
            LocalCurvesTreeRootNode localCurvesNode = null;
            DataHubCurvesTreeRootNode dataHubCurvesNode = null;
            foreach (var existingChildBranch in ChildBranches)
            {
                if (existingChildBranch is UdfTreeRootNode possibleUdfNode)
                {
                    udfNode = possibleUdfNode;
                }
                else if (existingChildBranch is LocalCurvesTreeRootNode possibleLocalCurvesNode)
                {
                    localCurvesNode = possibleLocalCurvesNode;
                }
                else if (existingChildBranch is DataHubCurvesTreeRootNode possibleDataHubCurvesNode)
                {
                    dataHubCurvesNode = possibleDataHubCurvesNode;
                }
                // Stops scanning once all three kinds have been found.
                if ((udfNode != null) && (localCurvesNode != null) && (dataHubCurvesNode != null))
                {
                    break;
                }
            }

            // Each node is inserted at index 0 in reverse order, so the final list starts with
            // UDF, then local curves, then Data Hub. For example, with all three found and server
            // branches [X, Y], the list becomes [UDF, Local, DataHub, X, Y].
            if (dataHubCurvesNode != null)
            {
                newChildBranches.Insert(0, dataHubCurvesNode);
            }
            if (localCurvesNode != null)
            {
                newChildBranches.Insert(0, localCurvesNode);
            }
            if (udfNode != null)
            {
                newChildBranches.Insert(0, udfNode);
            }
        }

        [ExcludeFromCodeCoverage]
        protected override SuidIdSymbolTreeNodeBase MakeNode(TreeItem result, LiveMap<string, Exchange> enabledExchanges)
        {
            // Items with no id or no exchange are dropped; returning null yields no child for
            // them.
            if (string.IsNullOrEmpty(result.Id) || (result.Exchange == null))
            {
                return null;
            }
            
            var attributes = SymbolTreeNodeAttributes.GetAttributes(result.IsSymbol, true, 
                                                                    result.Category, result.SubCategory, 
                                                                    result.DataSource, null);
            var exchange = result.Exchange != null ? new HashSet<string>(result.Exchange) : null;
            var isUserPermissioned = GetPermissions(attributes, result.Exchange, enabledExchanges, result.PermissionType);
            var securityType = result.SecurityType != null ? new HashSet<string>(result.SecurityType) : null;
            var dataProvider = result.DataProvider != null ? new HashSet<string>(result.DataProvider) : null;

            // Namespace falls back to the data source, and to null when both are empty.
            var nameSpace = !string.IsNullOrEmpty(result.Namespace) ? result.Namespace : 
                            !string.IsNullOrEmpty(result.DataSource) ? result.DataSource : null;
            // A missing parent folder id defaults to "1", the root. The child shares the service
            // and curve type, so the whole subtree queries the same curve type.
            var node = new CurveTreeNode(Connection, DataSource, this, result.Id, 
                                         !string.IsNullOrEmpty(result.ParentFolderId) ? result.ParentFolderId : ToIdString(Suid.FromString("1")), 
                                         result.OriginalId, result.Name?.Trim(), result.Description, 
                                         isUserPermissioned, EnabledExchanges, 
                                         _ownerNamespaceGetter, SyncContext, attributes, exchange, 
                                         securityType, dataProvider, nameSpace, result.Visibility, 
                                         result.TableSupported, result.Url, _service, _curveType);

            // Registration runs after construction because the facet needs the finished node.
            SetSpecialSubtreeRoots(result.SubCategory, node);
            return node;
        }

        [ExcludeFromCodeCoverage]
        protected override SymbolTreeLeaf MakeLeaf(TreeItem result, LiveMap<string, Exchange> enabledExchanges)
        {
            // Leaves are always marked as symbols; OriginalId is parsed into a Suid for the leaf's
            // original-id argument.
            var attributes = SymbolTreeNodeAttributes.GetAttributes(true, true, result.Category, result.SubCategory, result.DataSource);
            return MakeLeafFromQueryResult(result, Id, Suid.FromString(OriginalId), enabledExchanges, attributes);
        }

        [ExcludeFromCodeCoverage]
        protected Task<TreeItemsResponse> GetChildBranches() => 
            GetCurveTreeBranch(_service, ToIdString(Id), _curveType);

        [ExcludeFromCodeCoverage]
        protected IAsyncQueryResult<AvalancheSymbolTreeResult> GetChildLeaves(DateTime? expirationDateCutoff) => 
            GetCurveTreeSymbols(Connection, int.Parse(ToIdString(Id)), expirationDateCutoff);

        [ExcludeFromCodeCoverage]
        private static IAsyncQueryResult<AvalancheSymbolTreeResult> GetCurveTreeSymbols(IAvalancheConnection connection, int folderId, DateTime? expirationDateCutoff)
        {
            // With a cutoff, only rows whose expiration date exactly equals it are kept, not rows
            // before or after it.
            if (expirationDateCutoff.HasValue)
            {
                return AvalancheQueries.GetSymbolTreeCurveSymbols(connection).
                                        Where(row => row.FolderId == folderId && row.ExpirationDate == expirationDateCutoff).
                                        Select(DefaultLeafSelector);
            }

            return AvalancheQueries.GetSymbolTreeCurveSymbols(connection).
                                    Where(row => row.FolderId == folderId).
                                    Select(DefaultLeafSelector);
        }

        [ExcludeFromCodeCoverage]
        private static async Task<TreeItemsResponse> GetCurveTreeBranch(SymbolTreeService service, string id, CurveType curveType)
        {
            ExceptionHelpers.ThrowIfNull(service, nameof(service));
            // An empty id or "1" is the root and is requested with a null id; any other id is
            // passed through.
            if (string.IsNullOrEmpty(id) || (id == "1"))
            {
                return await service.GetTreeItems(null, null, 1, true, curveType);
            }

            return await service.GetTreeItems(id, null, 1, true, curveType);
        }

        [ExcludeFromCodeCoverage]
        protected override async Task<TreeItemsResponse> GetChildren() => 
            await GetCurveTreeBranch(_service, ToIdString(Id), _curveType);
    }
}
