/*
 * Keeps one node of a symbol tree whose children are downloaded lazily and then refreshed
 * periodically. The first request for children is queued on the node's synchronization context and
 * runs only once. It waits until the enabled-exchanges map is stable, then subscribes to the query
 * from GetChildBranches. Each returned row becomes a leaf through MakeLeaf or a branch through
 * MakeNode, and the result is published with ChangeState. The largest SymbolTreeId seen is kept
 * and passed to a timed refresh. That refresh rebuilds the children only when this value changes,
 * reusing existing branches that have the same name. A failed first load clears the once-only flag
 * and retries later on a separate timer.
 */
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Base type for Symbol Tree nodes which use ints for IDs.
	/// </summary>
	internal abstract class IntIdSymbolTreeNodeBase : SymbolTreeNodeBase, WithIntId, IRefreshable
	{
		#region Fields

		/// <summary>
		/// Mutable rather than readonly because a refresh moves the ID of a reused branch onto the
		/// ID the server now reports for it.
		/// </summary>
		private int _id;
		private readonly bool _isUserPermissioned;
		private readonly PerThreadLiveMap<string, Exchange> _enabledExchanges;
		private ExecuteLater _errorHandlingTimer;
		private ExecuteLater _refreshTimer;
		/// <summary>
		/// Set when children are first requested. FetchChildren checks it to avoid a second
		/// download, and RefreshIfNeeded checks it so only expanded nodes are refreshed. Only the
		/// error-retry path clears it.
		/// </summary>
		private bool _childrenRequestedPreviously;

		private static readonly char[] __exchangesSeparator = new[] { ',' };
		private static readonly char[] __securityTypesSeparator = new[] { ',' };
		private static readonly char[] __dataProvidersSeparator = new[] { ',' };

		#endregion

		#region Constructors

		/// <summary>
		/// Root-node constructor: the ID is fixed at 1 and the node counts as user-permissioned.
		/// The enabled-exchanges map is required because every fetch goes through it.
		/// </summary>
		protected IntIdSymbolTreeNodeBase(IAvalancheConnection avalancheConnection, ThreadPoolSynchronizationContext syncContext, PerThreadLiveMap<string, Exchange> enabledExchanges)
			: base(avalancheConnection, syncContext)
		{
			if (enabledExchanges == null)
			{
				throw new ArgumentNullException("enabledExchanges");
			}

			_id = 1;
			_isUserPermissioned = true;
			_enabledExchanges = enabledExchanges;
		}

		/// <summary>
		/// Child-node constructor, used by MakeNode implementations. Its ID and permission flag
		/// come from the row that described the branch.
		/// </summary>
		protected IntIdSymbolTreeNodeBase(IAvalancheConnection avalancheConnection, ISymbolTreeNode parent, int id, string name, bool isUserPermissioned, PerThreadLiveMap<string, Exchange> enabledExchanges, ThreadPoolSynchronizationContext syncContext, HashSet<string> exchanges, HashSet<string> securityTypes, HashSet<string> dataProviders)
			: base(avalancheConnection, parent, name, syncContext, exchanges, securityTypes, dataProviders)
		{
			if (enabledExchanges == null)
			{
				throw new ArgumentNullException("enabledExchanges");
			}

			_id = id;
			_isUserPermissioned = isUserPermissioned;
			_enabledExchanges = enabledExchanges;
		}

		#endregion

		#region Properties

		public int Id { get { return _id; } protected set { _id = value; } }

		protected PerThreadLiveMap<string, Exchange> EnabledExchanges { get { return _enabledExchanges; } }

		/// <summary>
		/// Created lazily, then reused, so every error retry for this node goes through the same
		/// ExecuteLater instance with a delay value of 30000.
		/// </summary>
		private ExecuteLater ErrorHandlingTimer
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

		/// <summary>
		/// Same lazy, single-instance pattern as ErrorHandlingTimer, with a delay value of 300000.
		/// It schedules every periodic RefreshTree call for this node.
		/// </summary>
		private ExecuteLater RefreshTimer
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

		#endregion

		#region Methods

		protected abstract IntIdSymbolTreeNodeBase MakeNode(AvalancheSymbolTreeResult result, LiveMap<string, Exchange> enabledExchanges);

		protected abstract IAsyncQueryResult<AvalancheSymbolTreeResult> GetChildBranches();

		protected abstract IAsyncQueryResult<AvalancheSymbolTreeResult> GetChildLeaves(DateTime? expirationDateCutoff);

		#region Children fetching

		public override bool IsUserPermissioned { get { return _isUserPermissioned; } }

		public override void ChildrenAreNeeded()
		{
			// Only queues the work, so FetchChildren runs on the node's synchronization context in
			// the same serialized way as refresh work.
			SyncContext.Enqueue(FetchChildren);
		}

		/// <summary>
		/// The flag is set before any state change or download starts. A repeated request made
		/// while the first is still in flight therefore returns without issuing a second query.
		/// </summary>
		private void FetchChildren()
		{
			if (_childrenRequestedPreviously)
			{
				return;
			}

			_childrenRequestedPreviously = true;
			ChangeState();
			FetchChildrenOverride();
		}

		protected virtual void FetchChildrenOverride()
		{
			// Overridable. The default waits for enabled exchanges and then runs the parameterless
			// FetchChildNodes, which is the initial-load path rather than the refresh path.
			FetchEnabledExchanges(FetchChildNodes);
		}

		protected virtual TreeLeaf MakeLeaf(AvalancheSymbolTreeResult result, LiveMap<string, Exchange> enabledExchanges)
		{
			// Passes this node's Id as the leaf's parent ID. Enabled status comes from
			// MatchesEnabledExchanges.
			return MakeLeafFromQueryResult(result, Id, enabledExchanges);
		}

		/// <summary>
		/// Hook that runs before any rows are processed. Items an override adds to the lists come
		/// ahead of the downloaded ones, in both the initial load and a refresh.
		/// </summary>
		protected virtual void PreHandleGetSymbolTreeBranchResponse(IList<ISymbolTreeNode> newChildBranches, IList<SymbolTreeLeaf> newChildLeaves)
		{
		}

		private void OnResultsDownloaded(ISymbolTreeNode[] branches, SymbolTreeLeaf[] leaves)
		{
			ChangeState(branches, leaves, ready: true);
		}

		/// <summary>
		/// Builds the complete child set from a finished download and publishes it as ready. Rows
		/// for which MakeLeaf or MakeNode returns null are dropped. The running maximum of
		/// SymbolTreeId becomes the baseline for the next refresh. For example, if the largest ID
		/// is 12, RefreshTree(12) is scheduled.
		/// </summary>
		private void ProcessGetSymbolTreeBranchResponse(IAsyncQueryResult<AvalancheSymbolTreeResult> result, LiveMap<string, Exchange> enabledExchanges)
		{
			int? highestId = null;
			var newChildBranches = new List<ISymbolTreeNode>();
			var newChildLeaves = new List<SymbolTreeLeaf>();
			PreHandleGetSymbolTreeBranchResponse(newChildBranches, newChildLeaves);

			foreach (AvalancheSymbolTreeResult row in result)
			{
				highestId = MathEx.Max(row.SymbolTreeId, highestId);

				if (row.IsSymbol)
				{
					TreeLeaf leaf = MakeLeaf(row, enabledExchanges);
					if (leaf != null)
					{
						newChildLeaves.Add((SymbolTreeLeaf)leaf);
					}
				}
				else
				{
					IntIdSymbolTreeNodeBase node = MakeNode(row, enabledExchanges);
					if (node != null)
					{
						newChildBranches.Add(node);
					}
				}
			}

			OnResultsDownloaded(newChildBranches.ToArray(), newChildLeaves.ToArray());

			// If no row carries an ID, no periodic refresh is scheduled for this node. The value
			// is copied into a local so the lambda captures a plain int.
			if (highestId.HasValue)
			{
				var highestIdValue = highestId.Value;
				RefreshTimer.Execute(() => RefreshTree(highestIdValue));
			}
		}

		/// <summary>
		/// Handles status changes for the initial load. It returns true only when the result has
		/// been consumed: it unsubscribes, processes or reports the result, and disposes it. On
		/// Error it sets an error state and schedules a retry that clears the once-only flag. Other
		/// statuses return false and leave the subscription in place.
		/// </summary>
		private bool HandleStatusForGetSymbolTreeBranch(
			IAsyncQueryResult<AvalancheSymbolTreeResult> result,
			AsyncQueryResultReceived<AvalancheSymbolTreeResult> responseHandler = null)
		{
			switch (result.DownloadStatus)
			{
				case DownloadStatus.Complete:
					try
					{
						if (responseHandler != null)
						{
							result.ResponseReceived -= responseHandler;
						}

						ProcessGetSymbolTreeBranchResponse(result, _enabledExchanges.Value);
						return true;
					}
					finally
					{
						result.Dispose();
					}
				case DownloadStatus.Error:
					try
					{
						if (responseHandler != null)
						{
							result.ResponseReceived -= responseHandler;
						}

						ChangeState(SynchronizationStatus.Error, "Error loading Symbol Tree branch ID=" + _id + "; with message: " + (result.ErrorDescription.ToStringSafe() ?? "<n/a>"));
						ErrorHandlingTimer.Execute(() =>
						{
							_childrenRequestedPreviously = false;
							FetchChildren();
						});
						return true;
					}
					finally
					{
						result.Dispose();
					}
				default:
					// Loading, or a call made without a handler, only refreshes the state.
					// Disconnected with a handler is reported as an error, but the subscription
					// stays so a later status can still complete.
					if (result.DownloadStatus == DownloadStatus.Loading || responseHandler == null)
					{
						ChangeState();
					}
					else if (result.DownloadStatus == DownloadStatus.Disconnected)
					{
						ChangeState(SynchronizationStatus.Error, "Disconnected.");
					}

					return false;
			}
		}

		private void FetchChildNodes()
		{
			IAsyncQueryResult<AvalancheSymbolTreeResult> downloader = GetChildBranches();
			AsyncQueryResultReceived<AvalancheSymbolTreeResult> responseHandler = null;
			// The variable is declared first and assigned afterwards, so the lambda can pass
			// itself along and be unsubscribed once a final status arrives.
			responseHandler = result => HandleStatusForGetSymbolTreeBranch(result, responseHandler);
			// ReSharper disable once PossibleNullReferenceException
			downloader.ResponseReceived += responseHandler;
		}

		#endregion

		#region Refreshing

		#region Common utils

		/// <summary>
		/// Reacts only to changes of the map's status property. Once the map is stable it
		/// unsubscribes and runs the fetcher a single time. On error it keeps the subscription, so
		/// a later stable state still starts the fetch.
		/// </summary>
		private void OnEnabledExchangesPropertyChanged(LiveMap<string, Exchange> enabledExchanges, PropertyChangedEventArgs args, PropertyChangedEventHandler handler, Action nodesFetcher)
		{
			if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(args))
			{
				if (enabledExchanges.IsStable())
				{
					// ReSharper disable once PossibleNullReferenceException
					enabledExchanges.PropertyChanged -= handler;
					nodesFetcher();
				}
				else if (enabledExchanges.IsError())
				{
					ChangeState(SynchronizationStatus.Error, enabledExchanges.ErrorMessage ?? "Internal error.");
				}
			}
		}

		/// <summary>
		/// Reads the current thread's map through Value. If the map is already stable the fetch
		/// runs immediately. Otherwise the node reports loading or error and defers the fetch to
		/// OnEnabledExchangesPropertyChanged.
		/// </summary>
		private void FetchEnabledExchanges(Action nodesFetcher)
		{
			var enabledExchanges = _enabledExchanges.Value;
			if (enabledExchanges.IsStable())
			{
				ChangeState();
				nodesFetcher();
			}
			else
			{
				if (enabledExchanges.IsError())
				{
					ChangeState(SynchronizationStatus.Error, enabledExchanges.ErrorMessage ?? "Internal error.");
				}
				else
				{
					ChangeState();
				}

				PropertyChangedEventHandler handler = null;
				// ReSharper disable once PossibleNullReferenceException
				handler =
					(sender, args) =>
						OnEnabledExchangesPropertyChanged((LiveMap<string, Exchange>)sender, args, handler,
							nodesFetcher);
				// ReSharper disable once PossibleNullReferenceException
				enabledExchanges.PropertyChanged += handler;
			}
		}

		#endregion

		#region Branch

		/// <summary>
		/// Rebuilds the children on refresh. When a previous highest ID is supplied, it first takes
		/// the maximum over all rows. If that maximum is missing or unchanged, it reschedules with
		/// the old value and builds nothing. A null previous value, which comes from an explicit
		/// refresh, always rebuilds.
		/// </summary>
		private void ProcessGetSymbolTreeBranchRefreshResponse(IAsyncQueryResult<AvalancheSymbolTreeResult> result,
			LiveMap<string, Exchange> enabledExchanges, int? prevHighestId = null)
		{
			int? highestId = null;
			if (prevHighestId.HasValue)
			{
				highestId = result.Max(row => row.SymbolTreeId);

				if (!highestId.HasValue || highestId.Value == prevHighestId.Value)
				{
					RefreshTimer.Execute(() => RefreshTree(prevHighestId.Value));
					return;
				}
			}

			var newChildBranches = new List<ISymbolTreeNode>();
			var newChildLeaves = new List<SymbolTreeLeaf>();
			PreHandleGetSymbolTreeBranchResponse(newChildBranches, newChildLeaves);

			// Maps existing branches by Name, and is built only when the first branch row appears.
			// A matched entry is then set to null to mark it as consumed. A second row with the
			// same name then hits the null and is traced as a duplicate instead of being reused
			// twice.
			Dictionary<string, IntIdSymbolTreeNodeBase> currentBranchesDictionary = null;
			List<IntIdSymbolTreeNodeBase> preservedBranches = new List<IntIdSymbolTreeNodeBase>(0);

			foreach (AvalancheSymbolTreeResult row in result)
			{
				highestId = MathEx.Max(row.SymbolTreeId, highestId);
				var trimmedRowDescription = row.Description?.Trim();

				if (row.IsSymbol)
				{
					TreeLeaf leaf = MakeLeaf(row, enabledExchanges);
					if (leaf != null)
					{
						newChildLeaves.Add((SymbolTreeLeaf)leaf);
					}
				}
				else if (!String.IsNullOrEmpty(trimmedRowDescription))
				{
					// A branch row with a non-empty description but no SymbolTreeId is skipped
					// silently.
					if (row.SymbolTreeId != null)
					{
						// Can only be a Branch from this point.

						if (currentBranchesDictionary == null)
						{
							// ReSharper disable once CoVariantArrayConversion
							currentBranchesDictionary = new Dictionary<string, IntIdSymbolTreeNodeBase>(ChildBranches.Length);
							foreach (IntIdSymbolTreeNodeBase branch in ChildBranches.OfType<IntIdSymbolTreeNodeBase>())
							{
								currentBranchesDictionary[branch.Name] = branch;
							}
						}

						IntIdSymbolTreeNodeBase prevBranch;
						if (currentBranchesDictionary.TryGetValue(trimmedRowDescription, out prevBranch))
						{
							if (prevBranch == null)
							{
								Trace.TraceError("Duplicate SymbolTree branch in Refresh: " + trimmedRowDescription);
							}
							else
							{
								currentBranchesDictionary[trimmedRowDescription] = null;
								// The existing node object is kept, so its already-loaded children
								// survive, but it takes the ID from the new row.
								prevBranch._id = row.SymbolTreeId.Value;
								newChildBranches.Add(prevBranch);
								preservedBranches.Add(prevBranch);
							}
						}
						else if (newChildBranches.Any(n => String.Equals(trimmedRowDescription, ((SymbolTreeBranchItem)n).Name)))
						{
							Trace.TraceError("Duplicate SymbolTree branch in Refresh: " + trimmedRowDescription);
						}
						else
						{
							IntIdSymbolTreeNodeBase node = MakeNode(row, enabledExchanges);
							if (node != null)
							{
								newChildBranches.Add(node);
							}
						}
					}
				}
				else
				{
					Trace.TraceError("Invalid SymbolTree branch name in Refresh");
				}
			}

			// For example, with a previous value of 40 and a new maximum of 42, the children are
			// republished and the next refresh uses 42. Reused branches refresh themselves
			// afterwards, but only those that had been expanded.
			if (!prevHighestId.HasValue || (highestId.HasValue && highestId.Value != prevHighestId.Value))
			{
				OnResultsDownloaded(newChildBranches.ToArray(), newChildLeaves.ToArray());
				foreach (IntIdSymbolTreeNodeBase preservedBranch in preservedBranches)
				{
					preservedBranch.RefreshIfNeeded();
				}

				if (highestId.HasValue)
				{
					var highestIdValue = highestId.Value;
					RefreshTimer.Execute(() => RefreshTree(highestIdValue));
				}
			}
			else if (prevHighestId.HasValue)
			{
				RefreshTimer.Execute(() => RefreshTree(prevHighestId.Value));
			}
		}

		/// <summary>
		/// Handles status changes for the refresh path. Loading and Disconnected return false
		/// without changing the node's state. Any other status unsubscribes and disposes the
		/// result. A Complete result is processed, and any other final status only reschedules, and
		/// only when a baseline ID exists.
		/// </summary>
		private bool HandleStatusForGetSymbolTreeBranchRefresh(
			IAsyncQueryResult<AvalancheSymbolTreeResult> result,
			AsyncQueryResultReceived<AvalancheSymbolTreeResult> responseHandler = null, int? highestId = null)
		{
			switch (result.DownloadStatus)
			{
				case DownloadStatus.Loading:
					return false;
				case DownloadStatus.Disconnected:
					return false;
				default:
					try
					{
						if (responseHandler != null)
						{
							result.ResponseReceived -= responseHandler;
						}

						if (result.DownloadStatus == DownloadStatus.Complete)
						{
							ProcessGetSymbolTreeBranchRefreshResponse(result, _enabledExchanges.Value, highestId);
						}
						else if (highestId != null)
						{
							RefreshTimer.Execute(() => RefreshTree(highestId.Value));
						}

						return true;
					}
					finally
					{
						result.Dispose();
					}
			}
		}

		/// <summary>
		/// Refresh counterpart of the parameterless overload. It does not go through the
		/// enabled-exchanges wait; it captures prevHighestId for the change check.
		/// </summary>
		private void FetchChildNodes(int? prevHighestId)
		{
			IAsyncQueryResult<AvalancheSymbolTreeResult> downloader = GetChildBranches();
			AsyncQueryResultReceived<AvalancheSymbolTreeResult> responseHandler = null;
			responseHandler =
				result => HandleStatusForGetSymbolTreeBranchRefresh(result, responseHandler, prevHighestId);
			// ReSharper disable once PossibleNullReferenceException
			downloader.ResponseReceived += responseHandler;
		}

		private void RefreshTree(int? prevHighestId = null)
		{
			FetchChildNodes(prevHighestId);
		}

		/// <summary>
		/// Does nothing for a node that was never expanded. Otherwise it waits for enabled
		/// exchanges and forces a full rebuild by passing a null baseline.
		/// </summary>
		private void RefreshIfNeeded()
		{
			if (_childrenRequestedPreviously)
			{
				Action fetchChildNodes = () => FetchChildNodes(null);
				FetchEnabledExchanges(fetchChildNodes);
			}
		}

		/// <summary>
		/// Explicit interface entry point. It queues the work on the synchronization context, as
		/// ChildrenAreNeeded does.
		/// </summary>
		void IRefreshable.Refresh()
		{
			SyncContext.Enqueue(RefreshIfNeeded);
		}

		#endregion

		public override string ToString()
		{
			return Name;
		}

		#endregion

		#endregion

		#region Static methods and properties

		/// <summary>
		/// The first listed exchange becomes ExchangeCode and the rest become AltExchanges, which
		/// is null when there are none. For example, exchanges A, B and C give code A and
		/// alternates B and C. Only the first data provider is kept.
		/// </summary>
		private static TreeLeaf MakeLeafFromQueryResult(AvalancheSymbolTreeResult result, int parentId, LiveMap<string, Exchange> enabledExchanges)
		{
			bool isEnabled = MatchesEnabledExchanges(result.Exchanges, enabledExchanges);
			return new TreeLeaf(isEnabled, parentId)
			{
				Symbol = result.Symbol,
				Description = result.Description?.Trim(),
				ExchangeCode = result.Exchanges.FirstOrDefault(),
				AltExchanges = result.Exchanges.SubArray(1).NullIfEmpty(),
				ExpirationDate = (Date?)result.ExpirationDate,
				SecurityType = result.SecurityType,
				ExchangeCurrency = result.Currency,
				LotUnit = result.LotUnits,
				ConversionFactor = result.ConversionFactor,
				Underlier = result.Underlier,
				OptionRoot = result.OptionRoot,
				PutCall = result.PutCall,
				TradeSession = Helpers.TryParseTradeSession(result.Session),
				DisplayDate = (Date?)result.ContractDate,
				StrikePrice = result.StrikePrice,
				FidGroup = result.FidGroup,
				DataProvider = result.DataProviders?.FirstOrDefault()
			};
		}

		/// <summary>
		/// A null array counts as a match. An empty array matches nothing, and otherwise any single
		/// enabled exchange is enough.
		/// </summary>
		protected static bool MatchesEnabledExchanges(string[] exchanges, LiveMap<string, Exchange> enabledExchanges)
		{
			if (exchanges == null)
			{
				// Group branches will drop through to here.
				return true;
			}

			for (int i = 0; i < exchanges.Length; i++)
			{
				if (enabledExchanges.ContainsKey(exchanges[i]))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Both null and 1 January 1900 come back as no date; any other value is returned
		/// unchanged.
		/// </summary>
		public static DateTime? CleanExpirationDate(DateTime? expirationDate)
		{
			if (expirationDate == null || expirationDate.Value == new DateTime(1900, 1, 1))
			{
				return default(DateTime?);
			}

			return expirationDate;
		}

		/// <summary>
		/// Projection used for branch queries. SecurityType feeds both SecurityType and
		/// SecurityTypes, and the row's ID and IsSymbol flag are included.
		/// </summary>
		protected static Expression<Func<AvalancheKnownFields, AvalancheSymbolTreeResult>> DefaultSelector { get; }
			= f => new AvalancheSymbolTreeResult
			{
				SymbolTreeId = f.SymbolTreeId,
				Description = f.Description,
				Symbol = f.Symbol,
				Exchanges = f.Exchange,
				Currency = f.Currency,
				LotUnits = f.LotUnits,
				ConversionFactor = f.ConversionFactor,
				ExpirationDate = f.ExpirationDate,
				SecurityType = f.SecurityType,
				IsSymbol = f.IsSymbol,
				Proprietary = f.Proprietary,
				StrikePrice = f.StrikePrice,
				ContractDate = f.ContractDate,
				OptionRoot = f.OptionRoot,
				Underlier = f.Underlier,
				PutCall = f.PutCall,
				Session = f.Session,
				SecurityTypes = f.SecurityType,
				DataProviders = f.DataProvider,
				FidGroup = f.FidGroup
			};

		/// <summary>
		/// Same as DefaultSelector but without SymbolTreeId and IsSymbol. Rows built with it keep
		/// null and false for those two fields.
		/// </summary>
		protected static Expression<Func<AvalancheKnownFields, AvalancheSymbolTreeResult>> DefaultLeafSelector { get; }
			= f => new AvalancheSymbolTreeResult
			{
				Symbol = f.Symbol,
				Description = f.Description,
				Exchanges = f.Exchange,
				Currency = f.Currency,
				LotUnits = f.LotUnits,
				ConversionFactor = f.ConversionFactor,
				ExpirationDate = f.ExpirationDate,
				SecurityType = f.SecurityType,
				Proprietary = f.Proprietary,
				StrikePrice = f.StrikePrice,
				ContractDate = f.ContractDate,
				OptionRoot = f.OptionRoot,
				Underlier = f.Underlier,
				PutCall = f.PutCall,
				Session = f.Session,
				SecurityTypes = f.SecurityType,
				DataProviders = f.DataProvider,
				FidGroup = f.FidGroup
			};

		#endregion

		/// <summary>
		/// Plain holder for one query row. Its fields are filled by the selectors above and read
		/// directly by the node and leaf builders.
		/// </summary>
		protected sealed class AvalancheSymbolTreeResult
		{
			#region Public Fields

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

			#endregion
		}
	}
}
