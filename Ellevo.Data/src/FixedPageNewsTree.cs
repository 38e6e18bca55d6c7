using System;
using System.Collections.Generic;
using QuadeRex.Functional;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides root of the tree of FixedPage news. 
    /// </summary>
    public interface FixedPageNewsTree : WithSynchronizationStatus, FixedPageNewsFolder, IDisposable
    {
        /// <summary>
        /// Gets a <see cref="FixedPageTreeIndexer"/> for this tree. Returns null if not supported. 
        /// </summary>
        FixedPageTreeIndexer GetTreeIndexer();

        /// <summary>
        /// Returns set of all current news sources. May be empty.
        /// Should not be used until <see cref="INotifyPropertyChanged.PropertyChanged"/> notification has been raised.
        /// </summary>
        IIndexedSet<FixedPageNewsSource> GetSourcesIndexer();

        /// <summary>
        /// Returns a set of known pages for a source, null if none.
        /// Should not be used until <see cref="INotifyPropertyChanged.PropertyChanged"/> notification has been raised.
        /// </summary>
        IEnumerable<NewsSourcePage> GetPagesForSource(string source);
    }
}
