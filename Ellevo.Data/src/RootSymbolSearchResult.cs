using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Represents search result for root symbols
    /// </summary>
    public interface RootSymbolSearchResult : SymbolSearchResult, WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// Root symbol search results
        /// </summary>
        IEnumerable<RootSymbolInfo> Results { get; }
    }
}
