/*
 * Runs an asynchronous search for user-defined formulas and exposes the matches as market symbols.
 * The constructor checks its input, adds the formula prefix to the term and parses it. If parsing
 * fails it records a failure; otherwise it starts FindFormulas on the connection's user-defined
 * symbols facet and waits for the result. HandleSearchResult keeps at most 128 records, marks
 * names that occur more than once as overloaded, sorts them and replaces the result list.
 * OnResponseReceived then refreshes the enumerable proxy, calls the one-shot callback and raises a
 * single change for all properties. Dispose releases the pending search and removes the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal class UdfSymbolSearchResult : SymbolSearchResult
    {
        private const int MaxResults = 128;
        private readonly MarketConnection _marketConnection;
        private readonly GetUserDefinedFormulaResult _searchResult;
        private readonly UserDefinedFormulaName _searchName;
        private readonly string _ownerNamespace;
        private Action<string, IEnumerable<MarketSymbol>> _callWithResults;
        private readonly List<UserDefinedFormulaInfo> _childLeaves;
        private readonly EnumerableProxy<MarketSymbol> _childLeavesProxy;

        public UdfSymbolSearchResult(MarketConnection marketConnection, string searchString, Action<string, IEnumerable<MarketSymbol>> callWithResults)
        {
            if (marketConnection == null)
            {
                throw new ArgumentNullException(nameof(marketConnection));
            }

            if (string.IsNullOrEmpty(searchString))
            {
                throw new ArgumentException(nameof(searchString));
            }

            _marketConnection = marketConnection;
            SearchString = FormulaUtilities.EnsurePrefix(searchString.Trim());
            // Null when the connection has no credentials facet; the value is passed to the
            // formula sort.
            _ownerNamespace = marketConnection.AsFacet<CredentialsFacet>()?.CurrentUsername;
            _callWithResults = callWithResults;
            _childLeaves = new List<UserDefinedFormulaInfo>(0);
            // Results enumerates the live list through this proxy, which is reset after each new
            // result.
            _childLeavesProxy = new EnumerableProxy<MarketSymbol>(() => _childLeaves);

            var searchName = UserDefinedFormulaName.TryParse(SearchString);
            if (searchName.HasValue)
            {
                _searchName = searchName.Value;
                _searchResult = InitiateSearch(_searchName);
                // InitiateSearch returns null when the facet is missing, and by then OnError has
                // already marked the search failed.
                _searchResult?.OnResolved(HandleSearchResult, HandleSearchError);
            }
            else
            {
                // Fields are set directly here, so no PropertyChanged event is raised.
                _errorMessage = "Invalid term for MarketScript search.";
                _status = SynchronizationStatus.Failed;
            }
        }

        ~UdfSymbolSearchResult()
        {
            Dispose(false);
        }

        public string SearchString { get; }
        public IEnumerable<MarketSymbol> Results => _childLeavesProxy;

        public event PropertyChangedEventHandler PropertyChanged;

        public SynchronizationStatus Status
        {
            get => _status;
            set
            {
                // An event is raised only on a real change.
                if (_status != value)
                {
                    _status = value;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                }
            }
        }
        private SynchronizationStatus _status;

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                }
            }
        }
        private string _errorMessage;

        private void OnError(string errorMessage)
        {
            // The message is set before the status, so a listener that reacts to Failed already
            // sees the message.
            ErrorMessage = errorMessage;
            Status = SynchronizationStatus.Failed;
        }

        private void OnResponseReceived(string symbol)
        {
            // Fields are set directly and one all-properties event at the end replaces the
            // separate status and message events.
            _errorMessage = null;
            _status = SynchronizationStatus.Successful;

            _childLeavesProxy.Reset();

            if (_callWithResults != null)
            {
                _callWithResults(symbol, _childLeaves);
                // The callback runs only once; later results update only the list and raise
                // events.
                _callWithResults = null;
            }

            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        [ExcludeFromCodeCoverage]
        private GetUserDefinedFormulaResult InitiateSearch(UserDefinedFormulaName searchName)
        {
            var facet = _marketConnection.AsFacet<UserDefinedSymbolsFacet>();
            if (facet == null)
            {
                OnError("Market connection doesn't support user defined formulas.");
                return null;
            }

            return facet.FindFormulas(searchName.SymbolName, true);
        }

        [ExcludeFromCodeCoverage]
        private void HandleSearchError(GetUserDefinedFormulaResult result)
        {
            ErrorMessage = result.ErrorMessage;
            Status = SynchronizationStatus.Failed;
        }

        [ExcludeFromCodeCoverage]
        private void HandleSearchResult(GetUserDefinedFormulaResult result)
        {
            // usedNames maps each symbol to its first leaf, or to null once that leaf has been
            // marked. For example, with records A, B, A, A: the first A is stored, B is stored,
            // the second A marks the first A and nulls its entry, and the third A finds null. All
            // three A leaves end up overloaded and B does not.
            var usedNames = new Dictionary<string, UserDefinedFormulaLeaf>();
            var sortProbs = new List<UserDefinedFormulaSymbolTreeLeaf>();

            foreach (var currentRecord in result.Result)
            {
                // The cap applies before sorting, so only the first 128 records, in response
                // order, are kept and sorted.
                if (sortProbs.Count >= MaxResults)
                {
                    break;
                }

                var isOverloaded = false;
                UserDefinedFormulaLeaf previousLeaf;

                if (usedNames.TryGetValue(currentRecord.Symbol, out previousLeaf))
                {
                    isOverloaded = true;
                    if (previousLeaf != null)
                    {
                        previousLeaf.IsOverloaded = true;
                        usedNames[currentRecord.Symbol] = null;
                    }
                }

                var leaf = new UserDefinedFormulaLeaf(currentRecord) { IsOverloaded = isOverloaded };
                sortProbs.Add(leaf);
                if (!isOverloaded)
                {
                    usedNames[currentRecord.Symbol] = leaf;
                }
            }

            FormulaUtilities.SortFormulas(sortProbs, _searchName, _ownerNamespace);
            // Clearing first makes each result replace the list instead of adding to it.
            _childLeaves.Clear();
            _childLeaves.AddRange(sortProbs);

            OnResponseReceived(SearchString);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path releases the search and clears subscribers; the
            // finalizer path does nothing in this class.
            if (disposing)
            {
                _searchResult?.Dispose();
                PropertyChanged = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
