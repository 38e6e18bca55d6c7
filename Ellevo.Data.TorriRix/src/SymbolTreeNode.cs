/*
 * Builds symbol-tree folder nodes from the tree items returned by the symbol tree service. At the
 * root, it also adds extra child branches whose presence depends on two values that may arrive
 * asynchronously: the enabled-components map and a data-hub-enabled flag. When the root fetches
 * its children it reads both values. Whichever becomes stable second calls the matching
 * AddSpecialPermissionNodesIfReady overload, which adds the nodes and disposes both values. A flag
 * makes the addition happen at most once per node. Nodes built by MakeNode get null getters, so
 * they never add these branches. On refresh, the root copies its existing special branches into
 * the new branch list.
 */
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Ellevo.Data.TorriRix
{
	internal class SymbolTreeNode : SuidIdSymbolTreeNodeBase, IRefreshable
	{
		public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }

		/// <summary>
		/// Root constructor. A null enabledComponents or service throws. A missing data-hub getter
		/// is replaced by a fixed false result, so the data-hub branch is then never added. Any of
		/// the three node getters may be null, which skips that node.
		/// </summary>
		public SymbolTreeNode(IAvalancheConnection avalancheConnection,
			MarketConnection connection,
			ThreadPoolSynchronizationContext syncContext,
			PerThreadLiveMap<string, Exchange> enabledExchanges,
			PerThreadLiveMap<string, string> enabledComponents,
			Func<SynchronizedResult<bool>> dataHubEnabledGetter, 
			Func<SymbolTreeNodeBase, bool, UdfTreeRootNode> udfNodeGetter,
			Func<Func<SymbolTreeNodeBase>, LocalSymbolsTreeRootNode> localSymbolsNodeGetter,
			Func<Func<SymbolTreeNodeBase>, DataHubSymbolTreeRootNode> dataHubSymbolNodeGetter,
			SymbolTreeService service)
			: base(avalancheConnection, connection, syncContext, enabledExchanges, service)
		{
			SynchronizedResult<bool> DataHubNotEnabled()
			{
				return SynchronizedResultHelpers.MakeStatic(false);
			};

			ExceptionHelpers.ThrowIfNull(enabledComponents, nameof(enabledComponents));
			ExceptionHelpers.ThrowIfNull(service, nameof(service));
			_enabledComponentsGetter = enabledComponents;
			_udfNodeGetter = udfNodeGetter;
			_localSymbolsNodeGetter = localSymbolsNodeGetter;
			_dataHubSymbolsNodeGetter = dataHubSymbolNodeGetter;
			_dataHubEnabledGetter = dataHubEnabledGetter ?? DataHubNotEnabled;
			// Root attributes: not a symbol, category and subcategory both "root", folder type 0.
			NodeAttributes = SymbolTreeNodeAttributes.GetAttributes(false, false, "root", "root", null, null, 0);
		}

		/// <summary>
		/// Used by MakeNode for child folders, with the creating node passed as parent. All
		/// root-only getters and pending values are cleared, so FetchDataHubEnabledFlag and
		/// FetchEnabledComponents find nothing to read on these nodes.
		/// </summary>
		private SymbolTreeNode(IAvalancheConnection avalancheConnection,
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
			ReadOnlyArray<SymbolTreeNodeAttribute> attributes,
			HashSet<string> exchanges,
			HashSet<string> securityTypes,
			HashSet<string> dataProviders,
			string nameSpace,
			int? visibility,
			int? tableSupported,
			string copyright,
			SymbolTreeService service)
			: base(avalancheConnection,
				connection,
				parent,
				id,
				parentId,
				originalId,
				name,
				description,
				isUserPermissioned,
				enabledExchanges,
				syncContext,
				exchanges,
				securityTypes,
				dataProviders,
				nameSpace,
				visibility,
				tableSupported,
				copyright,
				service)
		{
			_enabledComponentsGetter = null;
			_enabledComponents = null;
			_dataHubEnabledGetter = null;
			_dataHubEnabled = null;
			_udfNodeGetter = null;
			_localSymbolsNodeGetter = null;
			_dataHubSymbolsNodeGetter = null;
			NodeAttributes = attributes;
		}

		/// <summary>
		/// Only the root forces its id to "1", the id GetTreeItems treats as the top level. It then
		/// starts both permission lookups before the base class loads the children.
		/// </summary>
		protected override void FetchChildrenOverride()
		{
			if (Parent == null)
			{
				Id = Suid.FromString("1");
				FetchEnabledComponents();
				FetchDataHubEnabledFlag();
			}

			base.FetchChildrenOverride();
		}

		/// <summary>
		/// Example: the map contains "UDF", all three getters are set and the flag is true. The
		/// list starts as [udf], then the local-symbols node is prepended, then the data-hub node.
		/// If the node already has branches, the special nodes go after them; otherwise they become
		/// the whole branch list. Existing leaves are kept in both cases.
		/// </summary>
		private void AddSpecialPermissionedNodes(LiveMap<string, string> enabledComponents, bool dataHubEnabled)
		{
			if (_specialNodessAdded)
			{
				// This code must run once
				return;
			}

			// Set before any node is built, so a later call from either status path returns at
			// once.
			_specialNodessAdded = true;

			//
			// if "UDF" is contained in response of AvailableComponents, and if UDF node is not NULL
			//
			var containsUDF = enabledComponents.ContainsKey("UDF");
			if ((containsUDF && _udfNodeGetter is not null) ||
				(_localSymbolsNodeGetter is not null) ||
				(_dataHubSymbolsNodeGetter is not null))
			{
				ISymbolTreeNode[] specialNodes = null;
				// Add the "User Defined Symbols" root
				if (containsUDF && _udfNodeGetter != null)
				{
					var udfNode = _udfNodeGetter(this, true);
					specialNodes = new[] { udfNode };
				}

				if (_localSymbolsNodeGetter != null)
				{
					specialNodes = specialNodes.PrependToItems(_localSymbolsNodeGetter(() => this));
				}

				if (_dataHubSymbolsNodeGetter != null && dataHubEnabled)
				{
					var dataHubNode = _dataHubSymbolsNodeGetter(() => this);
					specialNodes = specialNodes.PrependToItems(dataHubNode);
				}

				// When nothing was built, for example only the data-hub getter is set and the flag
				// is false, an empty array is passed instead of null.
				specialNodes ??= EmptyArray<ISymbolTreeNode>.Instance;

				var oldChildren = ChildBranches;
				if (oldChildren.IsEmpty())
				{
					ChangeState(specialNodes, ChildLeaves);
					return;
				}

				ChangeState(oldChildren.AppendToItems(specialNodes), ChildLeaves);
			}
		}

		/// <summary>
		/// Reacts only to status changes of the map currently held. Once it is Stable, the handler
		/// unsubscribes so it runs once. If the data-hub flag is also stable, the overload disposes
		/// the flag and this handler disposes the map. Otherwise the map is kept so the flag's
		/// handler can use it later.
		/// </summary>
		private void OnEnabledComponentsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (ReferenceEquals(sender, _enabledComponents) &&
			    WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true))
			{
				if (_enabledComponents.Status == SynchronizationStatus.Stable)
				{
					_enabledComponents.PropertyChanged -= OnEnabledComponentsPropertyChanged;
					if (AddSpecialPermissionNodesIfReady(_enabledComponents))
					{
						_enabledComponents.Dispose();
						_enabledComponents = null;
					}
				}
			}
		}

		/// <summary>
		/// Mirror of the enabled-components handler. If the map is not yet stable, the stable flag
		/// stays in _dataHubEnabled for that map's handler to read.
		/// </summary>
		private void OnDataHubEnabledPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (ReferenceEquals(sender, _dataHubEnabled) &&
			    WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true))
			{
				if (_dataHubEnabled.Status == SynchronizationStatus.Stable)
				{
					_dataHubEnabled.PropertyChanged -= OnDataHubEnabledPropertyChanged;
					if (AddSpecialPermissionNodesIfReady(_dataHubEnabled.Result))
					{
						_dataHubEnabled.Dispose();
						_dataHubEnabled = null;
					}
				}
			}
		}

		/// <summary>
		/// Called with the data-hub flag once it is stable. It adds the nodes only if the map is
		/// also stable, then disposes and clears the map. The caller disposes the flag. Returning
		/// false leaves the map pending.
		/// </summary>
		private bool AddSpecialPermissionNodesIfReady(bool dataHubEnabled)
		{
			if (_enabledComponents?.Status == SynchronizationStatus.Stable)
			{
				AddSpecialPermissionedNodes(_enabledComponents, dataHubEnabled);
				_enabledComponents.Dispose();
				_enabledComponents = null;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Called once the map is stable. It proceeds only when the data-hub flag is also stable,
		/// then disposes and clears the flag. The caller disposes the map.
		/// </summary>
		private bool AddSpecialPermissionNodesIfReady(LiveMap<string, string> enabledComponents)
		{
			if (_dataHubEnabled?.Status == SynchronizationStatus.Stable)
			{
				AddSpecialPermissionedNodes(enabledComponents, _dataHubEnabled.Result);
				_dataHubEnabled.Dispose();
				_dataHubEnabled = null;
				return true;
			}

			return false;
		}

		#region fields
		/// <summary>
		/// Source of the per-thread enabled-components map. It is read only when the root fetches
		/// its children.
		/// </summary>
		private readonly PerThreadLiveMap<string, string> _enabledComponentsGetter;
		private readonly Func<SymbolTreeNodeBase, bool, UdfTreeRootNode> _udfNodeGetter;
		private readonly Func<Func<SymbolTreeNodeBase>, LocalSymbolsTreeRootNode> _localSymbolsNodeGetter;
		private readonly Func<Func<SymbolTreeNodeBase>, DataHubSymbolTreeRootNode> _dataHubSymbolsNodeGetter;
		/// <summary>
		/// Never null on the root, because the constructor substitutes a fixed false result.
		/// </summary>
		private readonly Func<SynchronizedResult<bool>> _dataHubEnabledGetter;

		/// <summary>
		/// The map and flag stay here only while waiting for each other. They are set to null once
		/// disposed.
		/// </summary>
		private DisposableLiveMap<string, string> _enabledComponents;
		private SynchronizedResult<bool> _dataHubEnabled;
		private bool _specialNodessAdded;
		#endregion fields

		/// <summary>
		/// On child nodes the getter is null, so this returns at once. An already stable flag is
		/// handled immediately; otherwise the handler waits for a status change.
		/// </summary>
		private void FetchDataHubEnabledFlag()
		{
			_dataHubEnabled = _dataHubEnabledGetter?.Invoke();
			if (_dataHubEnabled == null)
			{
				return;
			}

			if (_dataHubEnabled.IsStable())
			{
				if (AddSpecialPermissionNodesIfReady(_dataHubEnabled.Result))
				{
					_dataHubEnabled.Dispose();
					_dataHubEnabled = null;
				}
			}
			else
			{
				_dataHubEnabled.PropertyChanged += OnDataHubEnabledPropertyChanged;
			}
		}

		/// <summary>
		/// Same pattern as the data-hub flag, applied to the current thread's enabled-components
		/// map.
		/// </summary>
		private void FetchEnabledComponents()
		{
			_enabledComponents = _enabledComponentsGetter?.Value;
			if (_enabledComponents == null)
			{
				return;
			}

			if (_enabledComponents.Status == SynchronizationStatus.Stable)
			{
				if (AddSpecialPermissionNodesIfReady(_enabledComponents))
				{
					_enabledComponents.Dispose();
					_enabledComponents = null;
				}
			}
			else
			{
				_enabledComponents.PropertyChanged += OnEnabledComponentsPropertyChanged;
			}
		}

		/// <summary>
		/// Only a subcategory equal to the service's user-defined identifier registers the node,
		/// through the service facet, as the user-defined subtree root. Empty or other
		/// subcategories change nothing.
		/// </summary>
		private void SetSpecialSubtreeRoots(string subCategory, ISymbolTreeNode node)
		{
			SymbolTreeServiceFacet sts;

			if (!string.IsNullOrEmpty(subCategory))
			{
				if (subCategory.Equals(SymbolTreeService.UserDefinedSubtreeRootIdentifier))
				{
					sts = DataSource.AsFacet<SymbolTreeServiceFacet>();
					sts.SetUserDefinedSubTreeRoot(false, node);
				}
			}
		}

		private bool TryCarryOverSpecialPermissionedNodes(ISymbolTreeNode[] childBranches, IList<ISymbolTreeNode> childBranchesList)
		{
			var haveSameTypeCount = false;
			if (childBranches.IsNonEmpty())
			{
				// There will be only a few of these root special nodes being added so the length should always be small
				var limit = Math.Min(childBranches.Length, 3);
				// Example: current branches [dataHub, local, udf, X]. Step 0 appends dataHub, step
				// 1 appends local and step 2 inserts udf at index 0. The result is [udf, service
				// branches…, dataHub, local]. X is never examined.
				for (int i = 0; i < limit; i++)
				{
					var child = childBranches[i];
					switch (child)
					{
						case UdfTreeRootNode newNode:
						{
							childBranchesList.Insert(0, newNode);
							continue;
						}
						case LocalSymbolsTreeRootNode newNode:
						{
							childBranchesList.Add(newNode);
							continue;
						}
						case DataHubSymbolTreeRootNode newNode:
						{
							childBranchesList.Add(newNode);
							continue;
						}
					}
				}
			}

			return haveSameTypeCount;
		}
		#region overrides
		protected override void PreHandleGetSymbolTreeBranchResponse(IList<ISymbolTreeNode> newChildBranches, IList<SymbolTreeLeaf> newChildLeaves)
		{
			if (Parent == null)
			{
				// Keep these Nodes in the root folder, since they do not come from the service, as per DM-56117
				// If user logs on to multiple instances of MV client, and a new UDF is created from one of the instances,
				// then the other instances will need to refresh the root node to show that new formula. Note that even
				// though its unlikely that a user will have more than one instance of MV running at the same time,
				// it still needs to be handled. If this ever becomes an issue in the future, we will need to address it differently.
				// We know we are refreshing the only 3 roots, if "special child branch" collection has any items
				TryCarryOverSpecialPermissionedNodes(ChildBranches, newChildBranches);
			}
		}

		protected override SuidIdSymbolTreeNodeBase MakeNode(TreeItem result, LiveMap<string, Exchange> enabledExchanges)
		{
			if (!string.IsNullOrEmpty(result.Id) &&
				result.Exchange != null)
			{
				var attributes = SymbolTreeNodeAttributes.GetAttributes(
					result.IsSymbol, false, result.Category, result.SubCategory, result.DataSource, null, result.FolderType);

				var eHashSet = result.Exchange != null ? new HashSet<string>(result.Exchange) : null;
				var permissionTypes = SuidIdSymbolTreeNodeBase.GetPermissions(attributes, result.Exchange, enabledExchanges, result.PermissionType);
				var securityTypesSet = result.SecurityType != null ? new HashSet<string>(result.SecurityType) : null;
				var dataProvidersSet = result.DataProvider != null ? new HashSet<string>(result.DataProvider) : null;
				// The namespace falls back to the data source. For example, Namespace "" and
				// DataSource "X" give "X", and both empty give null.
				var ns = !string.IsNullOrEmpty(result.Namespace) ? result.Namespace : (!string.IsNullOrEmpty(result.DataSource) ? result.DataSource : null);
				// A missing parent folder id defaults to "1", the root's id.
				var node = new SymbolTreeNode(Connection, DataSource, this, result.Id, !string.IsNullOrEmpty(result.ParentFolderId) ? result.ParentFolderId : "1", result.OriginalId,
					result.Name?.Trim(), // some root children come with a trailing space, because that's how they are named in the DB (for example 'Economy_And_Reference'), so remove them here.
					result.Description, permissionTypes, this.EnabledExchanges, SyncContext, attributes, eHashSet, securityTypesSet, dataProvidersSet, ns,
					result.Visibility, result.TableSupported, result.Url, _service);
				SetSpecialSubtreeRoots(result.SubCategory, node);
				return node;
			}
			return null;
		}

		/// <summary>
		/// Leaves always get symbol attributes with folder type 0, and take this node's id and
		/// original id as their parent references.
		/// </summary>
		protected override SymbolTreeLeaf MakeLeaf(TreeItem result, LiveMap<string, Exchange> enabledExchanges)
		{
			var attributes = SymbolTreeNodeAttributes.GetAttributes(true, false, result.Category, result.SubCategory, result.DataSource, null, 0);
			return MakeLeafFromQueryResult(result, Id, Suid.FromString(OriginalId), enabledExchanges, attributes);
		}

		/// <summary>
		/// With a cutoff, only rows whose expiration date exactly equals it are kept; without one,
		/// every row in the folder is kept.
		/// </summary>
		private static IAsyncQueryResult<AvalancheSymbolTreeResult> GetSymbolTreeSymbols(IAvalancheConnection connection, int folderId, DateTime? expirationDateCutoff)
		{
			if (expirationDateCutoff.HasValue)
			{
				return AvalancheQueries.GetSymbolTreeSymbols(connection)
					.Where(row => row.FolderId == folderId && row.ExpirationDate == expirationDateCutoff)
					.Select(DefaultLeafSelector);
			}
			else
			{
				return AvalancheQueries.GetSymbolTreeSymbols(connection)
					.Where(row => row.FolderId == folderId)
					.Select(DefaultLeafSelector);
			}
		}

		/// <summary>
		/// A null, empty or "1" id asks the service for the top level. Any other id asks for that
		/// folder's items. A null service throws.
		/// </summary>
		private static async Task<TreeItemsResponse> GetTreeItems(SymbolTreeService service, string id = null)
		{
			ExceptionHelpers.ThrowIfNull(service, nameof(service));

			// Fetch the symbol tree for Get Symbols and User Created Formulas folders.

			if (string.IsNullOrEmpty(id) || id == "1")
			{
				var result = await service.GetTreeItems();
				return result;
			}
			else
			{
				var result = await service.GetTreeItems(id);
				return result;
			}
		}

		protected override async Task<TreeItemsResponse> GetChildren()
		{
			// A node without an id passes null, which is treated as the top level.
			var result = await GetTreeItems(_service, Id.HasValue ? (string)Id.Value : null);
			return result;
		}
		#endregion overrides
	}
}
