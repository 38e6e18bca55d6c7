using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Describe an item that can be used in a tree.
    /// </summary>
    public interface FixedPageNewsTreeItem : NewsItemDescription
    {
        /// <summary>
        /// Aka Folder.
        /// </summary>
        FixedPageNewsFolder Parent { get; }

        /// <summary>
        /// Path to current item.
        /// </summary>
        IEnumerable<FixedPageNewsFolder> Path { get; }
    }
}
