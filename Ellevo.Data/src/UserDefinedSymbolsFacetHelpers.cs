/*
 * Helpers for a UserDefinedSymbolsFacet: resolving a folder id to its loaded branch in the symbol
 * tree, and GetAwaiter extensions that let the facet's operation result types be awaited. Branch
 * lookup climbs from the requested folder to the tree root through parent ids, then comes back
 * down, loading each parent's children and picking the child whose id matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public static class UserDefinedSymbolsFacetHelpers
    {
        private static async Task<UserDefinedFormulaSymbolTreeBranch> GetUdfBranchAsync(UserDefinedSymbolsFacet facet, Suid? branchId, CancellationToken? cancellationToken)
        {
            // A null id stands for the root and ends the recursion; every other lookup recurses
            // once per ancestor folder.
            if (branchId == null)
            {
                return facet.UserDefinedSymbolsTreeRoot;
            }

            var branchResult = await facet.GetFolder(branchId);
            UserDefinedFormulaFolderInfo branchInfo = branchResult.FirstOrDefault();
            // An unknown id, a parent that cannot be resolved, or a parent whose children fail to
            // load all end in null rather than an exception.
            if (branchInfo != null)
            {
                // A null token means cancellation is never checked; otherwise it is tested after
                // each await.
                cancellationToken?.ThrowIfCancellationRequested();

                var parentBranch = await GetUdfBranchAsync(facet, branchInfo.ParentId, cancellationToken);
                if (parentBranch != null)
                {
                    cancellationToken?.ThrowIfCancellationRequested();

                    // Example: for folder C under B under the root, resolving C resolves B, which
                    // resolves the root; B is found among the root's loaded children, then C among
                    // B's.
                    if (await parentBranch.EnsureLoaded(cancellationToken))
                    {
                        cancellationToken?.ThrowIfCancellationRequested();

                        foreach (var b in parentBranch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>())
                        {
                            if (b.Id == branchId)
                            {
                                return b;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public static async Task<UserDefinedFormulaSymbolTreeBranch> TryGetUdfBranchAsync(this UserDefinedSymbolsFacet facet, Suid? branchId, CancellationToken? cancellationToken)
        {
            if (facet == null) throw new ArgumentNullException(nameof(facet));

            return await GetUdfBranchAsync(facet, branchId, cancellationToken);
        }

        #region Result awaiters

        /// <summary>
        /// await finds GetAwaiter by pattern, extension methods included, so each overload lets its
        /// result type be awaited directly, yielding the typed payload.
        /// </summary>
        public static SynchronizedResultHelpers.SynchronizedResultAwaiter<T> GetAwaiter<T>(this UserDefinedFormulaOperationResult<T> operation)
        {
            return new SynchronizedResultHelpers.SynchronizedResultAwaiter<T>(operation);
        }

        public static SynchronizedResultHelpers.SynchronizedResultAwaiter<IEnumerable<UserDefinedFormulaInfo>> GetAwaiter(this GetUserDefinedFormulaResult operation)
        {
            return new SynchronizedResultHelpers.SynchronizedResultAwaiter<IEnumerable<UserDefinedFormulaInfo>>(operation);
        }

        public static SynchronizedResultHelpers.SynchronizedResultAwaiter<IEnumerable<UserDefinedFormulaFolderInfo>> GetAwaiter(this GetUserDefinedFormulaFolderResult operation)
        {
            return new SynchronizedResultHelpers.SynchronizedResultAwaiter<IEnumerable<UserDefinedFormulaFolderInfo>>(operation);
        }

        public static SynchronizedResultHelpers.SynchronizedResultAwaiter<IEnumerable<UserDefinedFormulaRevision>> GetAwaiter(this GetUserDefinedFormulaRevisionsResult operation)
        {
            return new SynchronizedResultHelpers.SynchronizedResultAwaiter<IEnumerable<UserDefinedFormulaRevision>>(operation);
        }
        #endregion Result awaiters
    }
}
