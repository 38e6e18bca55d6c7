/*
 * Builds per-symbol search results. Each requested symbol is paired with a previously cached
 * symbol list, or else with the lookup rows whose symbol matches it ignoring case. New matches are
 * stored back in the shared cache. If the lookup is already Ready, the constructor processes it at
 * once; otherwise it waits for a status change on the lookup list. Completion is signalled through
 * a PropertyChanged event named "IsLoaded", and consumers then read Results, Status and
 * ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    class PlainSymbolSearchResults : SymbolSearchResults,
        WithSynchronizationStatus,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Starts false in the constructor, and Results returns null for as long as it stays false.
        /// </summary>
        public bool IsLoaded { get; set; }
        private readonly SymbolSearchResultsCache _symbolSearchResultsCache;
        private readonly LiveList<SymbolInfoData> _queryData;
        /// <summary>
        /// Earlier matches keyed by search symbol; a key found here is used as is, and the query
        /// rows are not scanned for that symbol.
        /// </summary>
        private readonly Dictionary<string, LiveList<SymbolInfoData>> _cachedSymbols;
        private readonly List<string> _searchSymbols;
        private readonly Func<SymbolInfoData, QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute>> _attributeProvider;

        public PlainSymbolSearchResults(
            SymbolSearchResultsCache cache,
            List<string> searchSymbols,
            LiveList<SymbolInfoData> queryData,
            Dictionary<string, LiveList<SymbolInfoData>> cachedSymbols,
            Func<SymbolInfoData, QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute>> attributeProvider)
		{
            IsLoaded = false;
            _symbolSearchResultsCache = cache;
            _queryData = queryData;
            _cachedSymbols = cachedSymbols;
            _searchSymbols = searchSymbols;
            _attributeProvider = attributeProvider;

            // A query that is already complete raises no later status change, so results are built
            // right away instead of waiting on the event.
            if (((WithSynchronizationStatus)queryData).Status == SynchronizationStatus.Ready)
            {
                HandleSearchResult(_queryData);
            }
            else
            {
                ((INotifyPropertyChanged)queryData).PropertyChanged += OnSearchResultPropertyChanged;
            }
        }
        private void OnSearchResultPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the status property counts, and only once the query reports Ready. The handler
            // stays attached, so each later change to Ready rebuilds the results.
            if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true) && ((WithSynchronizationStatus)_queryData).Status == SynchronizationStatus.Ready)
            {
                try { HandleSearchResult(_queryData); }
                catch { }
            }
        }
        private void HandleSearchResult(LiveList<SymbolInfoData> queryResults)
        {
            // A fresh list is made on each call, so a rerun replaces the earlier results rather
            // than adding to them.
            _searchResults = new List<PlainSymbolSearchResult>();

            foreach (var searchSymbol in _searchSymbols)
            {
                if (_cachedSymbols.ContainsKey(searchSymbol))
                {
                    var ret = new PlainSymbolSearchResult(
                        searchSymbol,
                        _symbolSearchResultsCache.Connection.TimeZones,
                        _cachedSymbols[searchSymbol],
                        _symbolSearchResultsCache.Connection.EnabledExchanges,
                        _attributeProvider,
                        _symbolSearchResultsCache.Connection.LocalSymbolsSupported);
                    _searchResults.Add(ret);
                }
                else
                {
                    // Matching ignores case, so searching "abc" picks up rows whose Symbol is
                    // "ABC". A symbol with neither a cache entry nor a matching row yields no
                    // result, so this list can be shorter than the search list.
                    var symbolsFound = 
                        (from s in queryResults.Items
                        where string.Compare(s.Symbol, searchSymbol, true) == 0
                        select s).ToList();
                    if (symbolsFound.Any())
                    {
                        var liveSymbols = new StaticLiveList<SymbolInfoData>(symbolsFound);
                        // The cache receives a PerThreadLiveList whose factory returns this same
                        // static list on every call.
                        _symbolSearchResultsCache.AddSearchSymbolResult(
                            searchSymbol,
                            new PerThreadLiveList<SymbolInfoData>(() => 
                                liveSymbols));
                        var ret = new PlainSymbolSearchResult(
                            searchSymbol,
                            _symbolSearchResultsCache.Connection.TimeZones,
                            liveSymbols,
                            _symbolSearchResultsCache.Connection.EnabledExchanges,
                            _attributeProvider,
                            _symbolSearchResultsCache.Connection.LocalSymbolsSupported);
                        _searchResults.Add(ret);
                    }
                }
            }
                
            IsLoaded = true;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("IsLoaded"));
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private List<PlainSymbolSearchResult> _searchResults;
        public IEnumerable<SymbolSearchResult> Results
        {
            get 
            {
                if (!IsLoaded)
                    return null;

                return _searchResults; 
            }
        }

        public SynchronizationStatus Status
        {
            get 
            { 
                // Reports the underlying query's status, falling back to Error when that list does
                // not expose one.
                var statusProvider = _queryData as WithSynchronizationStatus;
                return statusProvider != null
                    ? statusProvider.Status
                    : SynchronizationStatus.Error;
            }
        }

        public string ErrorMessage
        {
            // Always empty, whatever the status.
            get { return String.Empty; }
        }
    }
}
