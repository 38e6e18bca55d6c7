using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The leaves under a symbol tree node, down to a depth and up to a count: it loads the branches it meets and
    /// keeps the list up to date as they change; stable once every branch it visited has loaded.
    /// </summary>
    internal static class RecursiveLeavesFetchingService
    {
        public static DisposableLiveList<SymbolTreeLeaf> GetPerContextLeavesRecursive(ISymbolTreeNode root, SyncContextKey syncContext, Action onReleased,
            int? depthLimit = null, int? countLimit = null)
        {
            var leaves = new RecursiveLeaves(root, depthLimit, countLimit);
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(syncContext);
            try
            {
                return new SynchronizedLiveListView<SymbolTreeLeaf>(leaves, () =>
                {
                    leaves.Dispose();
                    onReleased?.Invoke();
                });
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class RecursiveLeaves : LiveList<SymbolTreeLeaf>, IDisposable
        {
            private sealed class NodeState
            {
                public int Depth;
                public SymbolTreeNodeListener Listener;
                public readonly SynchronizationContext Context = new SynchronizationContext();
                public SymbolTreeLeaf[] Leaves = EmptyArray<SymbolTreeLeaf>.Instance;
                public bool Loaded;
                public string ErrorMessage;
            }

            private readonly object _lock = new object();
            private readonly Dictionary<ISymbolTreeNode, NodeState> _nodes = new Dictionary<ISymbolTreeNode, NodeState>();
            private readonly int? _depthLimit;
            private readonly int? _countLimit;
            private SymbolTreeLeaf[] _items = EmptyArray<SymbolTreeLeaf>.Instance;
            private bool _disposed;

            public RecursiveLeaves(ISymbolTreeNode root, int? depthLimit, int? countLimit)
            {
                _depthLimit = depthLimit;
                _countLimit = countLimit;
                Visit(root, 0);
            }

            public IEnumerable<SymbolTreeLeaf> Items => _items;

            public SynchronizationStatus Status { get; private set; } = SynchronizationStatus.Synchronizing;

            public string ErrorMessage { get; private set; }

            public int? ErrorCode => null;

            public event PropertyChangedEventHandler PropertyChanged;

            public void Refresh()
            {
            }

            private void Visit(ISymbolTreeNode node, int depth)
            {
                var state = new NodeState { Depth = depth };
                lock (_lock)
                {
                    if (_disposed || _nodes.ContainsKey(node) || IsFull())
                        return;
                    _nodes.Add(node, state);
                }

                state.Listener = (branches, leaves, status, errorMessage, isLoaded) => OnNodeChanged(state, branches, leaves, status, errorMessage, isLoaded);
                // The node tells its listeners in their context: here the thread pool's.
                InContext(state.Context, () => node.Listener += state.Listener);
                node.ChildrenAreNeeded();
            }

            private bool IsFull() => _countLimit.HasValue && _items.Length >= _countLimit.Value;

            private void OnNodeChanged(NodeState state, ISymbolTreeNode[] branches, SymbolTreeLeaf[] leaves, SynchronizationStatus status, string errorMessage, bool isLoaded)
            {
                lock (_lock)
                {
                    if (_disposed)
                        return;
                    state.Leaves = leaves ?? EmptyArray<SymbolTreeLeaf>.Instance;
                    state.Loaded = isLoaded || status == SynchronizationStatus.Error;
                    state.ErrorMessage = status == SynchronizationStatus.Error ? errorMessage : null;
                    var items = _nodes.Values.SelectMany(node => node.Leaves).Distinct();
                    _items = (_countLimit.HasValue ? items.Take(_countLimit.Value) : items).ToArray();
                }

                if (branches != null && (!_depthLimit.HasValue || state.Depth < _depthLimit.Value))
                {
                    foreach (var branch in branches)
                        Visit(branch, state.Depth + 1);
                }

                lock (_lock)
                {
                    ErrorMessage = _nodes.Values.Select(node => node.ErrorMessage).FirstOrDefault(message => message != null);
                    Status = !_nodes.Values.All(node => node.Loaded) ? SynchronizationStatus.Synchronizing
                        : ErrorMessage != null ? SynchronizationStatus.Error
                        : SynchronizationStatus.Stable;
                }
                PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            }

            public void Dispose()
            {
                KeyValuePair<ISymbolTreeNode, NodeState>[] nodes;
                lock (_lock)
                {
                    _disposed = true;
                    nodes = _nodes.ToArray();
                    _nodes.Clear();
                }
                foreach (var node in nodes)
                    InContext(node.Value.Context, () => node.Key.Listener -= node.Value.Listener);
            }

            // A node keeps each listener with the context it was added from, and removes it by the same pair.
            private static void InContext(SynchronizationContext context, Action action)
            {
                var previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    action();
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }
    }
}
