using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides a filtered view off the FixedPage tree.
    /// </summary>
    public interface FixedPageTreeIndexer
    {
        /// <summary>
        /// Filters tree based on supplied words.
        /// </summary>
        IEnumerable<FixedPageNewsHeader> GetFilteredView(IEnumerable<string> words, bool includingFolderNames);
    }
}
