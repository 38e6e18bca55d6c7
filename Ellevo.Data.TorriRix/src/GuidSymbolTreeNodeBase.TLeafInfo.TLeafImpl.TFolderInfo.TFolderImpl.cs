/*
 * Generic lazy loading and refreshing for a symbol tree node whose children, folders and leaves,
 * come from two asynchronous queries. The first ChildrenAreNeeded call queues FetchData on the
 * sync context, which starts monitoring both queries. When they finish, the node builds new child
 * objects, keeps those whose ParentId equals its Id, sorts them and publishes them with status Ok.
 * Later loads come through Refresh, RefreshIfNeeded or ExplicitRefresh; RefreshIfNeeded reuses
 * existing leaves matched by symbol and folders matched by id. _statusWaiter is non-null while a
 * load runs and is cleared by the done callback, so a new load does not start while one is in
 * progress.
 */
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Functional;
using Ellevo.Connectivity.IpcClient;
using System;
using System.Linq;

namespace Ellevo.Data.TorriRix
{
	internal abstract class GuidSymbolTreeNodeBase<TLeafInfo, TLeafImpl, TFolderInfo, TFolderImpl> : GuidSymbolTreeNodeBase, IRefreshable, WithExplicitRefresh
		where TLeafInfo : class, MarketSymbol, WithParentId
		where TLeafImpl : class, TLeafInfo, SymbolTreeLeaf
		where TFolderInfo : class, SymbolTreeBranchInfo
		where TFolderImpl : GuidSymbolTreeNodeBase, TFolderInfo, ISymbolTreeNode
	{
		/// <summary>
		/// Holds 0 or 1 and is set atomically, so repeated ChildrenAreNeeded calls queue FetchData
		/// only once until it runs and resets the flag.
		/// </summary>
		private int _childNodesFetchRequested;
		/// <summary>
		/// Set by the first FetchData; after that FetchData does nothing, and only the refresh
		/// paths query again.
		/// </summary>
		private bool _childrenRequestedPreviously = false;
		private DualAsyncQueryWaiter<TLeafInfo, TFolderInfo> _statusWaiter;

		protected GuidSymbolTreeNodeBase(SymbolTreeNodeBase parent, TFolderInfo info)
			: base(parent, info)
		{
		}

		protected GuidSymbolTreeNodeBase(SymbolTreeNodeBase parent, string name)
			: base(parent, name)
		{
		}

		protected abstract TLeafImpl MakeLeafImpl(TLeafInfo leafInfo);

		protected abstract TFolderImpl MakeFolderImpl(TFolderInfo folderInfo);

		protected virtual bool IsLeafFilteredIn(TLeafInfo leafInfo)
		{
			return true;
		}

		protected abstract IAsyncQueryResult<TLeafInfo> GetLeaves();

		protected abstract IAsyncQueryResult<TFolderInfo> GetFolders();

		protected abstract void UpdateLeaf(TLeafImpl leafImpl, TLeafInfo leafInfo, bool fullCopy = false);

		protected abstract bool EqualFolderProperties(TFolderImpl folderImpl, TFolderInfo folderInfo);

		public override void ChildrenAreNeeded()
		{
			this.TryEnqueueFetchData();
		}

		protected void FetchData()
		{
			try
			{
				if (!this._childrenRequestedPreviously)
				{
					this._childrenRequestedPreviously = true;
					this.ChangeState(SynchronizationStatus.Loading);
					this.FetchChildNodes();
				}
			}
			finally
			{
				// The flag is reset in finally, so a throwing fetch still lets later requests be
				// queued.
				System.Threading.Interlocked.Exchange(ref this._childNodesFetchRequested, 0);
			}
		}

		private bool TryEnqueueFetchData()
		{
			if (System.Threading.Interlocked.CompareExchange(ref this._childNodesFetchRequested, 1, 0) == 0)
			{
				SyncContext.Enqueue(this.FetchData);
				return true;
			}
			return false;
		}

		private void OnResultsDownloaded(ISymbolTreeNode[] branches, SymbolTreeLeaf[] leaves)
		{
			this.ChangeState(branches, leaves, SynchronizationStatus.Ok, null, true);
		}

		protected virtual void SortFolders(TFolderImpl[] folders)
		{
			Array.Sort(folders, SymbolTreeHelpers.NaturalFolderComparer<TFolderImpl>.Default);
		}

		protected virtual void SortLeaves(TLeafImpl[] leaves)
		{
			Array.Sort(leaves, SymbolTreeHelpers.NaturalLeafComparer<TLeafImpl>.Default);
		}

		private void HandleChildNodesResult(IAsyncQueryResult<TLeafInfo> leaves, IAsyncQueryResult<TFolderInfo> folders)
		{
			// Capacity comes from the result count when it can be read, otherwise 0. A query that
			// is not in Ok status contributes no children of its kind, while the other kind is
			// still published.
			var childLeafCollection = new List<TLeafImpl>(leaves.IfCanBeSafelyCalled(l => l.Count()) ?? 0);
			if (leaves.DownloadStatus == DownloadStatus.Ok)
			{
				foreach (var leafInfo in leaves)
				{
					// Only rows whose ParentId equals this node's Id become children, so a node
					// with a null Id accepts only rows with a null ParentId.
					if (Nullable.Equals(this.Id, leafInfo.ParentId) && IsLeafFilteredIn(leafInfo))
					{
						var leaf = this.MakeLeafImpl(leafInfo);
						childLeafCollection.Add(leaf);
					}
				}
			}
			var childNodeCollection = new List<TFolderImpl>(folders.IfCanBeSafelyCalled(f => f.Count()) ?? 0);
			if (folders.DownloadStatus == DownloadStatus.Ok)
			{
				foreach (var folderInfo in folders)
				{
					// Folders without an id are skipped, since folder nodes are built and matched
					// by id.
					if (folderInfo.Id != null && Nullable.Equals(this.Id, folderInfo.ParentId))
					{
						var child = this.MakeFolderImpl(folderInfo);
						childNodeCollection.Add(child);
					}
				}
			}
			var childNodes = childNodeCollection?.ToArray() ?? Array.Empty<TFolderImpl>();
			var childLeaves = childLeafCollection?.ToArray() ?? Array.Empty<TLeafImpl>();
			this.SortFolders(childNodes);
			this.SortLeaves(childLeaves);

			this.OnResultsDownloaded(childNodes, childLeaves);
		}

		private bool HandleChildNodesError(IAsyncQueryResult<TLeafInfo> leaves, IAsyncQueryResult<TFolderInfo> folders)
		{
			// Acts only when some query failed and both have reached a terminal state; the
			// folders' error text is preferred over the leaves' text.
			if (IsAnyErrorAndBothInTerminalState(folders, leaves))
			{
				var s = SynchronizationStatus.LoadingError;
				var d = folders.ErrorDescription?.ToString() ?? leaves.ErrorDescription?.ToString() ?? "Unknown error.";
				this.ChangeState(s, d);
				return true;
			}
			return false;
		}

		private DualAsyncQueryWaiter<TLeafInfo, TFolderInfo> StartMonitoring(
			DualAsyncQueryWaiter<TLeafInfo, TFolderInfo>.MonitoringResultHandler onResult,
			DualAsyncQueryWaiter<TLeafInfo, TFolderInfo>.MonitoringErrorHandler onError,
			System.Action onDone)
		{
			var foldersDownload = this.GetFolders();
			var leavesDownload = this.GetLeaves();
			// Monitoring may already be finished when it starts. In that case the state is set at
			// once, the waiter is disposed and null is returned, so no load is marked as running.
			var monitoringStatus = DualAsyncQueryWaiter<TLeafInfo, TFolderInfo>.StartMonitoring(leavesDownload, foldersDownload, onResult, onError, onDone);
			if (monitoringStatus.IsSuccessOrError())
			{
				if (monitoringStatus.IsError())
				{
					var newState = SynchronizationStatus.LoadingError;
					var error = (monitoringStatus.B.ErrorDescription?.ToString() ?? monitoringStatus.A.ErrorDescription?.ToString()) ?? "<n/a>";
					// Produces, for example: Error loading UDF tree branch ID=<root>; with
					// message: <n/a>.
					this.ChangeState(newState, "Error loading UDF tree branch ID=" + GetIdAsString(this.Id) + "; with message: " + error);
				}
				else
				{
					this.ChangeState(SynchronizationStatus.Ok);
				}
				monitoringStatus.Dispose();
				return null;
			}
			// The monitoring started successfully
			this.ChangeState(SynchronizationStatus.Loading);
			return monitoringStatus;
		}

		private void FetchChildNodes()
		{
			// A non-null waiter means a load is already running, so this call starts nothing.
			if (this._statusWaiter == null)
			{
				this._statusWaiter = this.StartMonitoring(
					this.HandleChildNodesResult,
					this.HandleChildNodesError,
					this.CleanupStatusAwaiter);
			}
		}

		private void CleanupStatusAwaiter()
		{
			this._statusWaiter = null;
		}

		internal static Dictionary<string, TLeafImpl> CreateOldLeavesDictionary(SymbolTreeLeaf[] oldLeaves)
		{
			if (oldLeaves.Length > 0)
			{
				var oldLeavesDictionary = new Dictionary<string, TLeafImpl>(oldLeaves.Length);
				for (int i = 0; i < oldLeaves.Length; i++)
				{
					var leaf = (TLeafImpl)oldLeaves[i];
					// Keyed by symbol, so when two old leaves share a symbol the later one wins.
					// Every old leaf must be a TLeafImpl, or the cast throws.
					oldLeavesDictionary[leaf.Symbol] = leaf;
				}
				return oldLeavesDictionary;
			}
			return null;
		}

		internal static Dictionary<Suid, TFolderImpl> CreateOldNodesDictionary(ISymbolTreeNode[] oldNodes)
		{
			if (oldNodes.Length > 0)
			{
				var oldNodesDictionary = new Dictionary<Suid, TFolderImpl>(oldNodes.Length);
				for (int i = 0; i < oldNodes.Length; i++)
				{
					var node = (TFolderImpl)oldNodes[i];
					// Old folders without an id cannot be matched and are left out of the
					// dictionary.
					if (node.Id != null)
					{
						oldNodesDictionary[node.Id.Value] = node;
					}
				}
				return oldNodesDictionary;
			}
			return null;
		}

		private void HandleChildNodesRefreshResult(IAsyncQueryResult<TLeafInfo> leaves, IAsyncQueryResult<TFolderInfo> folders)
		{
			var childLeafCollection = new List<TLeafImpl>(0);
			if (leaves.DownloadStatus == DownloadStatus.Ok)
			{
				Dictionary<string, TLeafImpl> oldLeavesDictionary = null;
				foreach (var leafInfo in leaves)
				{
					if (Nullable.Equals(this.Id, leafInfo.ParentId) && IsLeafFilteredIn(leafInfo))
					{
						if (oldLeavesDictionary is null)
						{
							// Built lazily on the first kept row, so a refresh with no matching
							// rows never reads the old children. An empty old list gives null, and
							// every row then becomes a new leaf.
							oldLeavesDictionary = CreateOldLeavesDictionary(this.ChildLeaves);
						}
						TLeafImpl leaf;
						if (oldLeavesDictionary is not null && oldLeavesDictionary.TryGetValue(leafInfo.Symbol, out leaf))
						{
							// A matched leaf keeps its object and is updated in place, raising
							// PropertyChanged. For example, old leaves A and B with new rows B and
							// C give B updated, C created and A dropped.
							this.UpdateLeaf(leaf, leafInfo);
						}
						else
						{
							leaf = this.MakeLeafImpl(leafInfo);
						}
						childLeafCollection.Add(leaf);
					}
				}
			}
			var childNodeCollection = new List<TFolderImpl>(0);
			if (folders.DownloadStatus == DownloadStatus.Ok)
			{
				Dictionary<Suid, TFolderImpl> oldNodesDictionary = null;
				foreach (var folderInfo in folders)
				{
					if (folderInfo.Id.HasValue && Nullable.Equals(this.Id, folderInfo.ParentId))
					{
						if (oldNodesDictionary is null)
						{
							oldNodesDictionary = CreateOldNodesDictionary(this.ChildBranches);
						}
						TFolderImpl node;
						// A folder is reused only when its id matches and its name and namespace
						// are unchanged. A reused folder takes the new description and refreshes
						// itself, which reloads its children only if they had been loaded before.
						if (oldNodesDictionary is not null && oldNodesDictionary.TryGetValue(folderInfo.Id.Value, out node) && this.EqualFolderProperties(node, folderInfo))
						{
							node.Description = folderInfo.Description;
							node.RefreshIfNeeded();
						}
						else
						{
							node = this.MakeFolderImpl(folderInfo);
						}
						childNodeCollection.Add(node);
					}
				}
			}
			var childNodes = childNodeCollection.ToArray();
			var childLeaves = childLeafCollection.ToArray();
			this.SortFolders(childNodes);
			this.SortLeaves(childLeaves);

			this.OnResultsDownloaded(childNodes, childLeaves);
		}

		protected internal override void RefreshIfNeeded()
		{
			// Skipped while a load is running; that load will publish fresh results.
			if (this._statusWaiter != null)
			{
				return;
			}
			if (this._childrenRequestedPreviously)
			{
				this._statusWaiter = this.StartMonitoring(
					this.HandleChildNodesRefreshResult,
					this.HandleChildNodesError,
					this.CleanupStatusAwaiter);
			}
			else
			{
				// Children were never loaded, so the current status is republished and no query
				// starts.
				this.ChangeState(this.Status);
			}
		}

		public void Refresh()
		{
			// Runs RefreshIfNeeded on the sync context rather than on the caller's thread.
			SyncContext.Enqueue(this.RefreshIfNeeded);
		}

		protected static string GetIdAsString(Suid? id)
		{
			return id?.ToString() ?? "<root>";
		}

		/// <summary>
		/// Forcefully refreshes the asynchronous query, even if no new changes are suspected.
		/// </summary>
		public void ExplicitRefresh()
		{
			// Does nothing until children were first requested. After that it reloads through the
			// initial-load handler, building new child objects instead of reusing the old ones,
			// and starts a query only if no load is already running.
			if (this._childrenRequestedPreviously)
			{
				this.ChangeState(SynchronizationStatus.Loading);
				this.FetchChildNodes();
			}
		}
	}
}
