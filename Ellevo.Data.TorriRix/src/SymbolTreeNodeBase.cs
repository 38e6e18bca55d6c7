/*
 * Holds a symbol-tree node's child branches, leaves, synchronization status, error text and loaded
 * flag, and notifies listeners when they change. Listener registration is queued on the node's
 * SyncContext. Each listener is paired with the context that was current when it subscribed, or
 * with a shared default. It receives a snapshot on subscribe and a post after every effective
 * change. All ChangeState overloads end in the five-argument one, which skips updates that change
 * nothing. Subclasses supply permissioning, attributes and child loading.
 */
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace Ellevo.Data.TorriRix
{
	internal abstract class SymbolTreeNodeBase : ISymbolTreeNode, SymbolTreeBranchItem, WithNodeAttributes, WithTableSupported, WithUdfProperties, WithOriginalId, CopyrightItem, WithSynchronizationStatus, INotifyPropertyChanged
	{
		public abstract bool IsUserPermissioned { get; }
		public abstract void ChildrenAreNeeded();
		public abstract ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }

		protected readonly IAvalancheConnection Connection;
		protected readonly MarketConnection DataSource;
		protected readonly ThreadPoolSynchronizationContext SyncContext;

		private ISymbolTreeNode[] _childBranches = EmptyArray<ISymbolTreeNode>.Instance;
		private SymbolTreeLeaf[] _childLeaves = EmptyArray<SymbolTreeLeaf>.Instance;

		private SynchronizationStatus _status;
		private string _errorMessage;
		private bool _isLoaded;

		private readonly string _name;
		private readonly ISymbolTreeNode _parent;
		private readonly string _originalId;
		/// <summary>
		/// Entries are keyed by both context and delegate. The same delegate subscribed from two
		/// contexts is stored twice, and a repeat subscription from the same context is stored
		/// once.
		/// </summary>
		private readonly HashSet<(SynchronizationContext context, SymbolTreeNodeListener listener)> _listeners = new();
		/// <summary>
		/// The base SynchronizationContext posts to the thread pool, so listeners without a context
		/// are called on pool threads.
		/// </summary>
		private static readonly SynchronizationContext DefaultListenerContext = new SynchronizationContext();

		#region constructors
		/// <summary>
		/// Root form: named "Home", no parent, original id "1".
		/// </summary>
		protected SymbolTreeNodeBase(IAvalancheConnection avalancheConnection, MarketConnection connection, ThreadPoolSynchronizationContext syncContext)
		{
			Connection = avalancheConnection;
			SyncContext = syncContext;
			DataSource = connection;
			_name = "Home";
			_parent = null;
			_originalId = "1";
		}

		protected SymbolTreeNodeBase(IAvalancheConnection avalancheConnection, MarketConnection connection,
			ISymbolTreeNode parent, string name, ThreadPoolSynchronizationContext syncContext,
			string originalId = null, HashSet<string> exchanges = null, HashSet<string> securityTypes = null,
			HashSet<string> dataProviders = null, string copyrightLink = null)
		{
			Connection = avalancheConnection;
			DataSource = connection;
			SyncContext = syncContext;
			Copyright = copyrightLink;

			_name = name;
			_parent = parent;
			_exchanges = exchanges;
			_securityTypes = securityTypes;
			_dataProviders = dataProviders;
			_originalId = originalId;
		}

		/// <summary>
		/// Takes the connections and sync context from the parent node.
		/// </summary>
		protected SymbolTreeNodeBase(SymbolTreeNodeBase parent, string name)
			: this(parent.Connection, parent.DataSource, parent, name, parent.SyncContext)
		{ }
		#endregion constructors

		#region public properties

		public ISymbolTreeNode Parent
		{
			get { return _parent; }
		}

		public string OriginalId
		{
			get { return _originalId; }
		}

		public string Name
		{
			get { return _name; }
		}

		public bool IsLoaded
		{
			get { return _isLoaded; }
		}

		public SynchronizationStatus Status
		{
			get { return _status; }
		}

		public string ErrorMessage
		{
			get { return _errorMessage; }
		}

		private HashSet<string> _exchanges;
		public HashSet<string> Exchanges
		{
			get { return _exchanges; }
		}

		private HashSet<string> _securityTypes;
		public HashSet<string> SecurityTypes
		{
			get { return _securityTypes; }
		}

		private HashSet<string> _dataProviders;
		public HashSet<string> DataProviders
		{
			get { return _dataProviders; }
		}

		public virtual bool CanCreateFormula
		{
			get { return false; }
		}

		public virtual bool CanCreateFolder
		{
			get { return false; }
		}

		public virtual UserDefinedFormulaVisibility? UdfVisibility
		{
			get { return null; }
		}

		public virtual UserDefinedFormulaVisibility? Visibility
		{
			get { return null; }
		}

		public virtual bool TableSupported { get; }
		#endregion public properties

		/// <summary>
		/// To release returned result, call its Dispose() method.
		/// </summary>
		public DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit = null, int? countLimit = null)
		{
			if (IsUserPermissioned)
			{
				// Only permissioned nodes recurse. The request is keyed by the caller's current
				// sync context, and both limits are passed through unchanged.
				return RecursiveLeavesFetchingService.GetPerContextLeavesRecursive(this, SyncContextKey.Current, OnReleased, depthLimit: depthLimit, countLimit: countLimit);
			}
			else
			{
				return EmptyDisposableList<SymbolTreeLeaf>.Instance;
			}
		}

		private void OnReleased()
		{
		}

		public event SymbolTreeNodeListener Listener
		{
			add
			{
				// The context is captured before enqueuing, because inside the queued action the
				// current context would be the node's own.
				SynchronizationContext listenerContext = SynchronizationContext.Current ?? DefaultListenerContext;
				SyncContext.Enqueue(() =>
				{
					_listeners.Add((listenerContext, value));
					var branches = _childBranches;
					var leaves = _childLeaves;
					var status = _status;
					var errorMsg = _errorMessage;
					var isLoaded = _isLoaded;
					// The state is copied inside the queued action, so the first callback shows
					// the state as it was when the listener was registered.
					listenerContext.Post(dummy => value(branches, leaves, status, errorMsg, isLoaded), null);
				});
			}
			remove
			{
				// Removal matches the tuple, so it must happen under the same context that was
				// current when the listener was added.
				SynchronizationContext listenerContext = SynchronizationContext.Current ?? DefaultListenerContext;
				SyncContext.Enqueue(() => { _listeners.Remove((listenerContext, value)); });
			}
		}

		protected void ChangeState(ISymbolTreeNode[] childBranches, SymbolTreeLeaf[] childLeaves)
		{
			ChangeState(childBranches, childLeaves, _status, _errorMessage, _isLoaded);
		}

		protected void ChangeState(SynchronizationStatus status, string errorMessage)
		{
			ChangeState(_childBranches, _childLeaves, status, errorMessage, _isLoaded);
		}

		protected void ChangeState(SynchronizationStatus status)
		{
			// Clears any error message and keeps the children and loaded flag.
			ChangeState(_childBranches, _childLeaves, status, null, _isLoaded);
		}

		// Listeners are always told through their own context, so the change is deferred either way.
		protected void ChangeState(ISymbolTreeNode[] newChildNodes, SymbolTreeLeaf[] newChildLeaves, SynchronizationStatus status, bool isDeferToStack)
		{
			// Clears the error and marks the node as loaded.
			ChangeState(newChildNodes, newChildLeaves, status, null, true);
		}

		protected void ChangeState(ISymbolTreeNode[] childBranches, SymbolTreeLeaf[] childLeaves, SynchronizationStatus status, string errorMessage, bool isLoaded)
		{
			// Arrays are compared by reference, so refilling the same array instance does not
			// notify listeners.
			if (_childBranches == childBranches &&
				_childLeaves == childLeaves &&
				_status == status &&
				_errorMessage == errorMessage &&
				_isLoaded == isLoaded)
			{
				return;
			}
			_childBranches = childBranches;
			_childLeaves = childLeaves;
			_status = status;
			_errorMessage = errorMessage;
			if (!string.IsNullOrEmpty(errorMessage))
			{
				Trace.TraceError(errorMessage);
			}
			// Once true, the loaded flag stays true. For example, passing false after a load still
			// leaves it true. Because false differs from the stored true, the equality check above
			// still lets that call notify listeners.
			_isLoaded |= isLoaded;
			foreach (var listenerContextPair in _listeners)
			{
				(SynchronizationContext context, SymbolTreeNodeListener listener) = listenerContextPair;
				// The loaded flag is read when the post runs, while the other values are those
				// captured for this change.
				context.Post(dummy => listener(childBranches, childLeaves, status, errorMessage, _isLoaded), null);
			}
		}

		public override string ToString()
		{
			return _name;
		}

		#region internal properties
		protected internal ISymbolTreeNode[] ChildBranches => _childBranches;
		protected internal SymbolTreeLeaf[] ChildLeaves => _childLeaves;
		#endregion internal properties
		public string Copyright { get; private set; }

		#region INotifyPropertyChanged members

		PropertyChangedEventHandler _propertyChanged;
		/// <summary>
		/// Explicit implementation, so handlers can be attached only through the
		/// INotifyPropertyChanged interface. OnPropertyChanged invokes them synchronously on the
		/// calling thread.
		/// </summary>
		event PropertyChangedEventHandler System.ComponentModel.INotifyPropertyChanged.PropertyChanged
		{
			add => _propertyChanged += value;
			remove => _propertyChanged -= value;
		}

		protected void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			_propertyChanged?.Invoke(this, args);
		}
		#endregion INotifyPropertyChanged members

		//Note that this should not be used with   DownloadStatus.NotStarted, since that value means either just
		//waiting to start, or failure to start...
		protected static bool IsAnyErrorAndBothInTerminalState(IDownloadStatus status1, IDownloadStatus status2)
		{
			// The result is true only when at least one status is Error and DownloadStatusHelpers
			// considers the pair terminal.
			bool isError = status1.DownloadStatus == DownloadStatus.Error ||
						   status2.DownloadStatus == DownloadStatus.Error;
			return isError && DownloadStatusHelpers.IsTerminalStatus(status1.DownloadStatus, status2.DownloadStatus);
		}
	}
}
