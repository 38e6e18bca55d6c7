using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Keeps the symbols a search has found, so that later exact searches for them need not ask the server.
    /// </summary>
    internal interface SymbolInfoDataCacheWriter
    {
        void Write(string searchString, IEnumerable<SymbolInfoData> queryResult);
    }
}
