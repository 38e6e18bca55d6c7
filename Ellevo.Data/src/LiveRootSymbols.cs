using System;
using System.Collections.ObjectModel;

namespace Ellevo.Data
{
    /// <summary>
    /// Observable list of root symbols
    /// </summary>
    public interface LiveRootSymbols : WithSynchronizationStatus, IDisposable
    {
        ReadOnlyCollection<RootSymbolInfo> Roots { get; }
    }
}
