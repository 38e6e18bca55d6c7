/*
 * Holds copies of leaf and branch reference lists together with the id of the thread that built
 * the package, then resolves them into symbols on request. GetSymbols looks up each reference's
 * Leaf or Branch, skips any that come back null, and passes the resulting arrays to
 * SymbolBrowserLoadSymbols.GetSymbols.
 */
using Ellevo.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ellevo.Windows.Controls.Data
{
    public class BranchesAndLeavesPackage
    {
        private readonly List<LeafReference> _symbols = new List<LeafReference>();

        private readonly List<BranchReference> _folders = new List<BranchReference>();

        /// <summary>
        /// A field initializer runs during construction, so this records the creating thread's id.
        /// </summary>
        private readonly int _threadId = Thread.CurrentThread.ManagedThreadId;

        public BranchesAndLeavesPackage(IEnumerable<LeafReference> symbols, IEnumerable<BranchReference> folders)
        {
            _symbols.AddRange(symbols);
            _folders.AddRange(folders);
        }

        /// <summary>
        /// True only on the creating thread; GetSymbols does not call this check itself.
        /// </summary>
        public bool IsProperSource()
        {
            return Thread.CurrentThread.ManagedThreadId == _threadId;
        }

        public IEnumerable<SingleSymbolEntity> GetSymbols()
        {
            // References whose Leaf is null are skipped, so three references with one null leaf
            // yield two symbols.
            var symbols = _symbols.Select(symbolRef => new { reference = symbolRef, symbol = symbolRef.Leaf }).
                Where(a => !(a.symbol is null)).Select(a => a.symbol).ToArray();

            // Branches are filtered the same way, dropping references whose Branch is null.
            var folders = _folders.Select(folderRef => new { reference = folderRef, folder = folderRef.Branch }).
                Where(a => !(a.folder is null)).Select(a => a.folder).ToArray();

            // The loader's result is returned as it is, without further filtering.
            var symbolsEnqueued = SymbolBrowserLoadSymbols.GetSymbols(symbols, folders, null, null, null);
            return symbolsEnqueued;
        }
    }
}
