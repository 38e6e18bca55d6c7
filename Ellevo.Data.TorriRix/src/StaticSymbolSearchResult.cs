using System.ComponentModel;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
	public sealed class StaticSymbolSearchResult : SymbolSearchResult
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Ellevo.Data.TorriRix.StaticSymbolSearchResult" /> class.
		/// </summary>
		/// <beginDoc module='TorriRix.data' />
		public StaticSymbolSearchResult(string searchString, SynchronizationStatus status, string errorMessage = null, 
			System.Collections.Generic.IEnumerable<MarketSymbol> results = null)
		{
			SearchString = searchString;
			Status = status;
			ErrorMessage = errorMessage;
			Results = results ?? EmptyEnumerable<MarketSymbol>.Instance;
		}

		/// <summary>
		/// Contains the search string used to search for symbol tree leaves.
		/// </summary>
		/// <beginDoc module='TorriRix.data' />
        public string SearchString { get; }

		/// <summary>
		/// Contains the symbol tree leaves found for all roots using the given search string.
		/// </summary>
		/// <beginDoc module='TorriRix.data' />
        public System.Collections.Generic.IEnumerable<MarketSymbol> Results { get; }

		public SynchronizationStatus Status { get; }

		public string ErrorMessage { get; }

		public event PropertyChangedEventHandler PropertyChanged
		{
			add { }
			remove { }
		}

		public void Dispose()
		{
		}
	}
}
