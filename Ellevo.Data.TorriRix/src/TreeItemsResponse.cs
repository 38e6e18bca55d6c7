using System;
using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// An answer of the symbol tree service: the items of a branch, or the time the branch last changed, or an error.
    /// </summary>
    internal sealed class TreeItemsResponse
    {
        public TreeItemsResponse(IReadOnlyList<TreeItem> items, DateTime? dateUpdated)
        {
            Items = items ?? EmptyArray<TreeItem>.Instance;
            DateUpdated = dateUpdated;
            Status = SynchronizationStatus.Stable;
        }

        public TreeItemsResponse(string errorMessage)
        {
            Items = EmptyArray<TreeItem>.Instance;
            ErrorMessage = errorMessage;
            Status = SynchronizationStatus.Error;
        }

        public SynchronizationStatus Status { get; }

        public IReadOnlyList<TreeItem> Items { get; }

        public DateTime? DateUpdated { get; }

        public string ErrorMessage { get; }
    }
}
