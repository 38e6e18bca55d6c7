/*
 * Caches exact symbol search results per search string for 20 minutes and wraps them into result
 * objects using settings from the shared market connection. SearchSymbol answers one string from
 * the cache or queries the connection and stores the answer. SymbolsSearch splits a list into
 * cached hits and misses and sends the misses in one batch query. It then passes this cache, the
 * hits and the batch answer to PlainSymbolSearchResults.
 */
using System;
using System.Collections.Generic;


namespace Ellevo.Data.TorriRix
{
    internal class SymbolSearchResultsCache
    {
        readonly object _syncRoot;
        private readonly CacheDictionary<string, PerThreadLiveList<SymbolInfoData>> _cache;
        public readonly GvIpcMarketConnection Connection;
        /// <summary>
        /// Passed to CacheDictionary as its expiration in minutes.
        /// </summary>
        private readonly int _cacheExpiration = 20;
        public SymbolSearchResultsCache(GvIpcMarketConnection connection)
        {
            _syncRoot = new object();
            _cache = new CacheDictionary<string, PerThreadLiveList<SymbolInfoData>>(_cacheExpiration);
            Connection = connection;
        }

        public void Purge()
        {
            // Only Purge takes this lock, and searches and adds do not.
            lock (_syncRoot)
            {
                _cache.Purge();
            }
        }

        public SymbolSearchResult SearchSymbol(string searchSymbol, QuadeRex.SyncContextKey syncContext, Func<SymbolInfoData, QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute>> attributesProvider)
        {
            // Check and add are not locked together, so concurrent misses for one string may each
            // query, and the later Add replaces the earlier entry.
            if (!_cache.TryGetValue(searchSymbol, out var searchResult))
            {
                searchResult = Connection.AvalancheConnection.ExactSymbolSearch(searchSymbol);
                _cache.Add(searchSymbol, searchResult);
            }

            return new PlainSymbolSearchResult(searchSymbol, Connection.TimeZones, searchResult.Value, Connection.EnabledExchanges, attributesProvider, Connection.LocalSymbolsSupported);
        }

        public SymbolSearchResults SymbolsSearch(List<string> searchSymbols, Func<SymbolInfoData, QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute>> attributesProvider)
        {
            var uniqueSymbols = new List<string>();
            var results = new Dictionary<string, LiveList<SymbolInfoData>>();
            // A null list is treated as empty here, but the original argument is still passed on
            // at the end.
            foreach (var searchSymbol in searchSymbols ?? new List<string>())
            {
                if (_cache.TryGetValue(searchSymbol, out var searchResult))
                    results[searchSymbol] = (LiveList<SymbolInfoData>)searchResult.Value;
                else
                    uniqueSymbols.Add(searchSymbol.Trim());
            }
            // The batch query runs even when every string was a cache hit, then with an empty
            // list.
            var symbolsResult = Connection.AvalancheConnection.ExactSymbolSearch(uniqueSymbols);

            return new PlainSymbolSearchResults(this, searchSymbols, symbolsResult.Value, results, attributesProvider);
        }

        /// <summary>
        /// Adds a result for the given symbol when performing a search symbol operation
        /// </summary>
        public void AddSearchSymbolResult(string searchSymbol, PerThreadLiveList<SymbolInfoData> symbolResult)
        {
            _cache.Add(searchSymbol, symbolResult);
        }
    }
}
