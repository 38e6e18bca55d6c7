/*
 * Keeps a list of recently used symbols, each flagged pinned or not, in an XML file at a
 * per-assembly store path, guarded in-process by one lock. GetRecentSymbols reloads the file and
 * returns the current list. Save merges caller changes into the file's latest contents on a
 * background task and rewrites the file only when the merged list differs. Opening is retried
 * briefly in case another opener holds the file, and read, parse and write failures are swallowed,
 * which leaves the previously loaded list in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using QuadeRex;
using StringComparer = System.StringComparer;
using TimeSpan = System.TimeSpan;

namespace Ellevo.Windows.Controls.Data
{
    public static class RecentSymbols
    {
        private static readonly string __storePath = MvEnvironment.GetAssemblyStorePath(nameof(RecentSymbols));
        /// <summary>
        /// Limit on unpinned symbols kept; pinned symbols are not counted against it.
        /// </summary>
        private const int _maxRecent = 20;
        private static List<(string symbol, bool pinned)> _allSymbols = new List<(string symbol, bool pinned)>();
        private static readonly object _lock = new object();
        /// <summary>
        /// 1000 ms divided by the 10 ms sleep interval gives 100 attempts, about one second of
        /// retrying.
        /// </summary>
        private static readonly int _numberOfRetries = (int)TimeSpan.FromSeconds(1).TotalMilliseconds / _sleepInterval;
        private const int _sleepInterval = 10;

        public static IEnumerable<(string symbol, bool pinned)> GetRecentSymbols()
        {
            lock (_lock)
            {
                Load();
                // Load and SaveImpl publish a newly built list rather than changing the current
                // one, so a caller can enumerate the returned list outside the lock while later
                // saves run.
                return _allSymbols;
            }
        }

        public static Task Save(IEnumerable<string> frequent,
            IEnumerable<string> pinned, IEnumerable<string> unpinned, IEnumerable<string> deleted)
        {
            return TaskEx.Run(() => { SaveImpl(frequent, pinned, unpinned, deleted); });
        }

        private static void SaveImpl(IEnumerable<string> frequent,
            IEnumerable<string> pinned, IEnumerable<string> unpinned, IEnumerable<string> deleted)
        {
            lock (_lock)
            {
                FileStream? stream = null;
                try
                {
                    stream = TryOpen(__storePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    if (stream == null)
                    {
                        return;
                    }

                    // Re-reading the file just before merging picks up entries written since the
                    // last load, so those entries are not lost when the file is rewritten.
                    if (stream.Length != 0)
                    {
                        Load(stream);
                    }

                    var cmp = StringComparer.InvariantCultureIgnoreCase;
                    var existing = _allSymbols.Select(x => x.symbol);
                    // Stored pins plus new pins minus explicit unpins, compared ignoring case.
                    var pinnedAll = _allSymbols.Where(x => x.pinned).Select(x => x.symbol).Union(pinned, cmp)
                        .Except(unpinned, cmp);
                    // A symbol that is both deleted and in frequent is kept, because being used
                    // again overrides the deletion.
                    var deletedAll = deleted.Except(frequent, cmp);
                    var newAll = new List<(string symbol, bool pinned)>();
                    int normalSymbolsCount = 0;

                    // The order sets priority: just-used symbols first, then stored ones, then
                    // newly pinned ones. Distinct keeps the first spelling seen when names differ
                    // only in case.
                    foreach (var symbol in frequent.Concat(existing).Concat(pinned).Distinct(cmp))
                    {
                        var isPinned = pinnedAll.Contains(symbol, cmp);

                        if (deletedAll.Contains(symbol, cmp))
                            continue;

                        // The counter advances only for unpinned symbols that passed the deletion
                        // check. With 25 such candidates, the first 20 are kept and the last 5 are
                        // dropped, while every pinned symbol is kept.
                        if (!isPinned && normalSymbolsCount++ >= _maxRecent)
                            continue;

                        newAll.Add((symbol, isPinned));
                    }

                    // Tuple comparison is case-sensitive, so a change of casing alone also
                    // triggers a rewrite.
                    if (!newAll.SequenceEqual(_allSymbols))
                    {
                        _allSymbols = newAll;

                        var root = new XElement("Symbols");

                        foreach (var s in _allSymbols)
                        {
                            root.Add(new XElement("Symbol").AddAttribute("Name", s.symbol)
                                .AddAttribute("Pinned", s.pinned));
                        }

                        // Truncating first stops a shorter document from leaving the tail of a
                        // longer, older one at the end of the file.
                        stream.SetLength(0);
                        root.Save(stream);
                    }
                }
                catch
                {
                }
                finally
                {
                    stream?.Close();
                }
            }
        }

        private static void Load()
        {
            if (File.Exists(__storePath))
            {
                using var stream = TryOpen(__storePath, FileMode.Open, FileAccess.Read);
                if (stream != null)
                {
                    Load(stream);
                }
            }
        }

        /// <summary>
        /// Entries without a Name are skipped, and a missing or unreadable Pinned counts as false.
        /// The list is replaced only after the whole document has parsed.
        /// </summary>
        private static void Load(FileStream stream)
        {
            try
            {
                var allSymbols = new List<(string symbol, bool pinned)>();
                var root = XElement.Load(stream);

                foreach (var element in root.Elements())
                {
                    string? name = element.GetAttributeAsString("Name");
                    if (!string.IsNullOrEmpty(name))
                    {
                        var pinned = element.TryGetAttributeAsBool("Pinned") ?? false;
                        allSymbols.Add((name!, pinned));
                    }
                }

                _allSymbols = allSymbols;
            }
            catch
            {
            }
        }

        private static FileStream? TryOpen(string fileName, FileMode mode, FileAccess access)
        {
            // Returns null when every attempt fails, and callers then skip the read or the save.
            for (int n = 0; n < _numberOfRetries; n++)
            {
                try
                {
                    return File.Open(fileName, mode, access);
                }
                catch
                {
                    Thread.Sleep(_sleepInterval);
                }
            }

            return null;
        }
    }
}
