/*
 * Maps symbol names to identifiers from two sources: a CSV embedded in the assembly and a per-user
 * CSV of symbols resolved at run time. Both are read through the same line parser when the class
 * is initialized. Find consults the embedded map, then the resolved map, then both again with each
 * category name put in front. Resolve adds to the resolved map and rewrites the user file, and
 * that is how new entries carry over to later sessions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Storm.Ui
{
    public static class SymbolManager
    {
        /// <summary>
        /// Prefixes tried in this order by Find. The first category whose "category symbol" form is
        /// found wins.
        /// </summary>
        private static readonly List<string> _categories = new List<string>()
        {
            "Chemicals",
            "Crude Postings",
            "Crudes",
            "Electricity",
            "Product Postings",
            "Products",
            "Swaps",
            "North American Nat Gas"
        };

        /// <summary>
        /// Per-user file under the roaming application data folder. LoadResolvedSymbols reads it
        /// and Save overwrites it.
        /// </summary>
        private static readonly string _symbolsFile = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "BraveTia",
            "Symbols.csv");

        /// <summary>
        /// Splits at the last comma, so commas inside the key survive: "a, b,c" gives key "a, b"
        /// and value "c". Spaces and double quotes are trimmed from both ends of each part. A line
        /// with no comma returns null.
        /// </summary>
        private static System.Tuple<string, string> SplitMapping(string line)
        {
            var mappings = line.Split(',');
            if (mappings.Length == 2)
            {
                return System.Tuple.Create(
                    mappings[0].Trim(" \"".ToCharArray()),
                    mappings[1].Trim(" \"".ToCharArray())
                );
            }

            if (mappings.Length < 2)
            {
                return null;
            }

            if (mappings.Length > 2)
            {
                var final = line.LastIndexOf(',');
                var first = line.Substring(0, final);
                var second = line.Substring(final + 1);
                return System.Tuple.Create(
                    first.Trim(" \"".ToCharArray()),
                    second.Trim(" \"".ToCharArray())
                );
            }

            return null;
        }

        private static Dictionary<string, string> LoadSymbolsFromStream(StreamReader input)
        {
            var result = new Dictionary<string, string>();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                var entry = SplitMapping(line);
                if (entry != null)
                {
                    // Lines that return null are skipped. When a key repeats, the later line
                    // overwrites the earlier one.
                    result[entry.Item1] = entry.Item2;
                }
            }

            return result;
        }

        private static Dictionary<string, string> LoadSymbolMap()
        {
            // Reads the CSV bundled into this assembly under the given manifest resource name.
            using (var input =
                new StreamReader(System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Storm.Ui.Resources.SymbolMap.csv"))
                )
            {
                return LoadSymbolsFromStream(input);
            }
        }

        /// <summary>
        /// Static initializers run in declaration order, so this map is loaded before
        /// _resolvedSymbols. It depends on nothing else in the class.
        /// </summary>
        private static readonly Dictionary<string, string> _symbolMap = LoadSymbolMap();

        public static string Find(string symbol)
        {
            string value;
            if (!_symbolMap.TryGetValue(symbol, out value))
            {
                // Try combining it with a category name, in case someone's
                // strung us along.
                if (_resolvedSymbols.TryGetValue(symbol, out value))
                {
                    return value;
                }

                // For symbol "X", this tries "Chemicals X", then "Crude Postings X", and so on.
                // Within one category, the embedded map is checked before the resolved one.
                foreach (var category in _categories)
                {
                    var catComb = string.Format("{0} {1}", category, symbol);
                    if (_symbolMap.TryGetValue(catComb, out value))
                    {
                        return value;
                    }
                    else if (_resolvedSymbols.TryGetValue(catComb, out value))
                    {
                        return value;
                    }
                }
            }

            // Null when no lookup succeeded, because each failed TryGetValue resets value to null.
            return value;
        }

        public static void Resolve(IEnumerable<(string Name, string Id)> symbols)
        {
            foreach (var pair in symbols)
            {
                var symbol = pair.Name;
                var id = pair.Id;
                // A later pair with the same name replaces the earlier id, both within this call
                // and against entries loaded from disk.
                _resolvedSymbols[symbol] = id;
            }


            // Saves whenever the resolved map holds anything, including entries loaded at startup,
            // so the file is rewritten even when this call added nothing.
            if (_resolvedSymbols.Count > 0)
            {
                Save();
            }
        }

        /// <summary>
        /// Rewrites the whole file, sorted by key, in the "key,value" form that SplitMapping reads
        /// back. Any I/O failure is swallowed, and the in-memory map stays current regardless.
        /// </summary>
        private static void Save()
        {
            try
            {
                using (var writer = File.CreateText(_symbolsFile))
                {
                    foreach (var item in _resolvedSymbols.OrderBy(p => p.Key))
                    {
                        writer.WriteLine(string.Format("{0},{1}", item.Key, item.Value));
                    }
                }
            }
            catch
            {
            }
        }

        private static Dictionary<string, string> LoadResolvedSymbols()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // A missing or unreadable file gives an empty map, so lookups rely on the embedded
            // symbols alone.
            if (File.Exists(_symbolsFile))
            {
                try
                {
                    using (var reader = File.OpenText(_symbolsFile))
                    {
                        map = LoadSymbolsFromStream(reader);
                    }
                }
                catch
                {
                }
            }

            return map;
        }

        private static readonly Dictionary<string, string>
            _resolvedSymbols = LoadResolvedSymbols();
    }
}
