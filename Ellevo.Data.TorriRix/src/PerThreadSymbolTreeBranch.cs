using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Shows a symbol tree node to the callers of one synchronization context: it keeps the node's children and
    /// state as last told to that context, asks the node for its children when they are first read, and raises
    /// <see cref="PropertyChanged"/> there when they change. One view a node and context.
    /// </summary>
    internal class PerThreadSymbolTreeBranch : SymbolTreeBranch
    {
        private static readonly ConditionalWeakTable<ISymbolTreeNode, Dictionary<SyncContextKey, PerThreadSymbolTreeBranch>> __views =
            new ConditionalWeakTable<ISymbolTreeNode, Dictionary<SyncContextKey, PerThreadSymbolTreeBranch>>();

        public static SymbolTreeBranch GetAppropriate(ISymbolTreeNode node) => GetAppropriate(node, SyncContextKey.Current);

        private static PerThreadSymbolTreeBranch GetAppropriate(ISymbolTreeNode node, SyncContextKey context)
        {
            if (node == null)
                return null;
            var views = __views.GetOrCreateValue(node);
            lock (views)
            {
                if (!views.TryGetValue(context, out var view))
                {
                    view = node is UserDefinedFormulaFolderInfo
                        ? new PerThreadUdfSymbolTreeBranch(node, context)
                        : new PerThreadSymbolTreeBranch(node, context);
                    views.Add(context, view);
                }
                return view;
            }
        }

        protected readonly ISymbolTreeNode Node;
        private readonly SyncContextKey _context;
        private SymbolTreeBranch[] _childBranches = EmptyArray<SymbolTreeBranch>.Instance;
        private SymbolTreeLeaf[] _childLeaves = EmptyArray<SymbolTreeLeaf>.Instance;
        private SynchronizationStatus _status;
        private string _errorMessage;
        private bool _isLoaded;
        private int _childrenRequested;

        protected PerThreadSymbolTreeBranch(ISymbolTreeNode node, SyncContextKey context)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
            _context = context;
            _status = node.Status;
            _errorMessage = node.ErrorMessage;
            _isLoaded = node.IsLoaded;

            // The node tells its listeners in the context they subscribed from: this view's context.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                node.Listener += OnNodeChanged;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private void OnNodeChanged(ISymbolTreeNode[] childBranches, SymbolTreeLeaf[] childLeaves, SynchronizationStatus status, string errorMessage, bool isLoaded)
        {
            _childBranches = childBranches?.Select(branch => (SymbolTreeBranch)GetAppropriate(branch, _context)).ToArray() ?? EmptyArray<SymbolTreeBranch>.Instance;
            _childLeaves = childLeaves ?? EmptyArray<SymbolTreeLeaf>.Instance;
            _status = status;
            _errorMessage = errorMessage;
            _isLoaded = isLoaded;
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        private void RequestChildren()
        {
            if (Interlocked.Exchange(ref _childrenRequested, 1) == 0)
                Node.ChildrenAreNeeded();
        }

        public SymbolTreeBranch Parent => GetAppropriate(Node.Parent, _context);

        public IEnumerable<SymbolTreeBranch> ChildBranches
        {
            get
            {
                RequestChildren();
                return _childBranches;
            }
        }

        public IEnumerable<SymbolTreeLeaf> ChildLeaves
        {
            get
            {
                RequestChildren();
                return _childLeaves;
            }
        }

        public DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit, int? countLimit) => Node.GetChildLeavesRecursive(depthLimit, countLimit);

        public bool IsLoaded => _isLoaded;

        public SynchronizationStatus Status => _status;

        public string ErrorMessage => _errorMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name => Node.Name;

        public HashSet<string> Exchanges => Node.Exchanges;

        public HashSet<string> SecurityTypes => Node.SecurityTypes;

        public HashSet<string> DataProviders => Node.DataProviders;

        public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => Node.NodeAttributes;

        public bool TableSupported => Node.TableSupported;

        public bool CanCreateFormula => Node.CanCreateFormula;

        public bool CanCreateFolder => Node.CanCreateFolder;

        public UserDefinedFormulaVisibility? Visibility => Node.Visibility;

        public string OriginalId => Node.OriginalId;

        public bool IsUserPermissioned => Node.IsUserPermissioned;

        public string Copyright => Node.Copyright;

        public override string ToString() => Node.ToString();
    }

    /// <summary>
    /// The view of a user-defined formula folder: also gives the folder's id, parent, namespace and description.
    /// </summary>
    internal sealed class PerThreadUdfSymbolTreeBranch : PerThreadSymbolTreeBranch, UserDefinedFormulaSymbolTreeBranch
    {
        public PerThreadUdfSymbolTreeBranch(ISymbolTreeNode node, SyncContextKey context) : base(node, context)
        {
        }

        public Suid? Id => (Node as WithId)?.Id;

        public Suid? ParentId => (Node as WithParentId)?.ParentId;

        public string Namespace => (Node as WithNamespace)?.Namespace;

        public string Description => (Node as WithDescription)?.Description;
    }
}
