using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Describes a folder that can container header and other folders.
    /// </summary>
    public interface FixedPageNewsFolder : FixedPageNewsTreeItem
    {
        /// <summary>
        /// Requested news items. Should not be queried until folder has been loaded.
        /// </summary>
        IEnumerable<FixedPageNewsHeader> Items { get; }

        /// <summary>
        /// Subfolders. Should not be queried until folder has been loaded.
        /// </summary>
        IEnumerable<FixedPageNewsFolder> Folders { get; }
    }
}
