/*
 * Extension helpers that let a symbol tree branch be awaited until it is loaded and stable, with
 * or without a cancellation token, and that load a whole branch hierarchy. Awaiting a branch goes
 * through GetAwaiter, which builds an awaiter that succeeds once the branch is Stable and loaded
 * and fails once it reports Error. WithCancellation wraps a branch so a token travels with it into
 * GetAwaiter, which unwraps it again. Two comparers order folders by Name and leaves by Symbol,
 * with nulls placed last.
 */
using QuadeRex.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Ellevo.Data {
    public static class SymbolTreeHelpers {
        /// <summary>
        /// Ensure a branch is loaded by enumerating its child branches. A branch in error will be refreshed, and the result awaited.
        /// </summary>
        public static async Task<bool> EnsureLoaded(this SymbolTreeBranch branch, CancellationToken? cancellationToken = null) {
            if (branch == null) {
                throw new ArgumentNullException(nameof(branch));
            }
            var status = branch.Status;
            // Fast path: a branch that is already loaded and stable returns at once, without
            // touching ChildBranches or awaiting.
            if (branch.IsLoaded && status == SynchronizationStatus.Stable) {
                return true;
            }
            cancellationToken?.ThrowIfCancellationRequested();
            // The result of Any is discarded, and it runs before the error check and the await.
            branch.ChildBranches.Any();
            // Only a branch that implements IRefreshable is refreshed. Any other branch in Error
            // is awaited as it is, so the awaiter completes with the synchronization error
            // exception.
            if (branch.IsError()) {
                (branch as IRefreshable)?.Refresh();
            }
            // With a token, the branch is wrapped so that GetAwaiter hands the token to the
            // awaiter.
            if (cancellationToken != null) {
                await branch.WithCancellation(cancellationToken.Value);
            } else {
                await branch;
            }
            // Every path that gets here returns true, and failures surface as exceptions from the
            // await.
            return true;
        }
        /// <summary>
        /// Loads depth-first and one branch at a time: first this branch, then each child's whole
        /// subtree in enumeration order. Cancellation is checked before the load and before each
        /// child.
        /// </summary>
        public static async Task EnsureHierarchyLoaded(this SymbolTreeBranch branch, CancellationToken? cancellationToken = null) {
            if (branch == null) {
                throw new ArgumentNullException(nameof(branch));
            }
            cancellationToken?.ThrowIfCancellationRequested();
            var loaded = await branch.EnsureLoaded(cancellationToken);
            // This is always true here, since EnsureLoaded either returns true or throws.
            if (loaded) {
                foreach (var child in branch.ChildBranches) {
                    cancellationToken?.ThrowIfCancellationRequested();
                    await child.EnsureHierarchyLoaded(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Awaiter whose status check completes it and returns true when the branch is Stable and
        /// loaded, or when it is in Error. Otherwise the check returns false and leaves the awaiter
        /// pending.
        /// </summary>
        public class SymbolTreeBranchAwaiter : WithSynchronizationStatusHelpers.WithSynchronizationStatusAwaiter<SymbolTreeBranch> {
            private readonly SymbolTreeBranch _symbolTreeBranch;
            public SymbolTreeBranchAwaiter(SymbolTreeBranch symbolTreeBranch) : base(symbolTreeBranch) {
                _symbolTreeBranch = symbolTreeBranch;
            }
            public SymbolTreeBranchAwaiter(SymbolTreeBranch symbolTreeBranch, CancellationToken cancellationToken) : base(symbolTreeBranch, cancellationToken) {
                _symbolTreeBranch = symbolTreeBranch;
            }
            protected override bool CheckSynchronizationStatus() {
                var status = _symbolTreeBranch.Status;
                // Stable alone is not enough. A stable branch that is not yet loaded keeps the
                // awaiter waiting.
                if (status == SynchronizationStatus.Stable && _symbolTreeBranch.IsLoaded) {
                    CompleteWithSuccess();
                    return true;
                }
                if (status == SynchronizationStatus.Error) {
                    CompleteWithError(WithSynchronizationStatusHelpers.WithSynchronizationStatusAwaiter.GetSynchronizationErrorException(_symbolTreeBranch));
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A cancellable wrapper is unwrapped, so the awaiter watches the real branch but keeps the
        /// wrapper's token. A plain branch gets an awaiter with no token.
        /// </summary>
        public static SymbolTreeBranchAwaiter GetAwaiter(this SymbolTreeBranch symbolTreeBranch) {
            var c = symbolTreeBranch as CancellableSymbolTreeBranch;
            if (c != null) {
                return new SymbolTreeBranchAwaiter(c.Real, c.CancellationToken);
            }
            return new SymbolTreeBranchAwaiter(symbolTreeBranch);
        }

        /// <summary>
        /// Creates a new wrapper on each call. The branch itself is not changed, and only awaiting
        /// the returned value honours the token.
        /// </summary>
        public static SymbolTreeBranch WithCancellation(this SymbolTreeBranch symbolTreeBranch, CancellationToken cancellationToken) {
            return new CancellableSymbolTreeBranch(symbolTreeBranch, cancellationToken);
        }
        /// <summary>
        /// Forwards every SymbolTreeBranch member to Real. Its token is read only by GetAwaiter.
        /// </summary>
        private sealed class CancellableSymbolTreeBranch : WithSynchronizationStatusHelpers.CancellableSynchronizationStatus<SymbolTreeBranch>, SymbolTreeBranch {
            public CancellableSymbolTreeBranch(SymbolTreeBranch symbolTreeBranch, CancellationToken cancellationToken) : base(symbolTreeBranch, cancellationToken) { }
            public IEnumerable<SymbolTreeBranch> ChildBranches => Real.ChildBranches;
            public IEnumerable<SymbolTreeLeaf> ChildLeaves => Real.ChildLeaves;
            public bool IsLoaded => Real.IsLoaded;
            public bool TableSupported => Real.TableSupported;
            public bool IsUserPermissioned => Real.IsUserPermissioned;
            public string Name => Real.Name;
            public SymbolTreeBranch Parent => Real.Parent;
            public string OriginalId => Real.OriginalId;
            public QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => Real.NodeAttributes;
            public HashSet<string> Exchanges => Real.Exchanges;
            public HashSet<string> SecurityTypes => Real.SecurityTypes;
            public HashSet<string> DataProviders => Real.DataProviders;
            public bool CanCreateFormula => Real.CanCreateFormula;
            public bool CanCreateFolder => Real.CanCreateFolder;
            public UserDefinedFormulaVisibility? Visibility => Real.Visibility;
            public string Copyright => Real.Copyright;
            public DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit = default, int? countLimit = default) {
                return Real.GetChildLeavesRecursive(depthLimit, countLimit);
            }
        }

        /// <summary>
        /// Two references to the same folder give 0. A null sorts after any non-null, so
        /// Compare(null, f) is 1 and Compare(f, null) is -1. Otherwise the result is the natural
        /// string comparison of the names.
        /// </summary>
        public sealed class NaturalFolderComparer<TFolder> : IComparer<TFolder> where TFolder : class, SymbolTreeBranchInfo {
            public int Compare(TFolder x, TFolder y) {
                if (x == y) return 0;
                if (x == null) return 1;
                if (y == null) return -1;

                return NaturalStringComparer.Compare(x.Name, y.Name);
            }

            /// <summary>
            /// A single shared instance per TFolder, which is possible because the comparer holds
            /// no state.
            /// </summary>
            public static IComparer<TFolder> Default { get; } = new NaturalFolderComparer<TFolder>();
        }

        /// <summary>
        /// Same null ordering as the folder comparer, but compares leaves by Symbol rather than by
        /// Name.
        /// </summary>
        public sealed class NaturalLeafComparer<TLeaf> : IComparer<TLeaf> where TLeaf : class, MarketSymbol {
            public int Compare(TLeaf x, TLeaf y) {
                if (x == y) return 0;
                if (x == null) return 1;
                if (y == null) return -1;

                return NaturalStringComparer.Compare(x.Symbol, y.Symbol);
            }

            public static IComparer<TLeaf> Default { get; } = new NaturalLeafComparer<TLeaf>();
        }
    }
}
