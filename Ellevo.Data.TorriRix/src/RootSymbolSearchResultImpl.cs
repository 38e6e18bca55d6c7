/*
 * Builds the root-symbol results for a search: it sets each root's user permission from the
 * enabled exchanges and keeps one root per symbol name, and it does so only while the query and
 * the exchange map are synchronized.
 */
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
	internal sealed class RootSymbolSearchResultImpl : SymbolSearchResultBase<RootSymbolTreeLeafImpl, RootSymbolInfo>, RootSymbolSearchResult
	{
		public RootSymbolSearchResultImpl(string searchString, LiveList<RootSymbolTreeLeafImpl> dataQuery, LiveMap<string, Exchange> enabledExchanges)
			: base(searchString, dataQuery, enabledExchanges)
		{
		}

		public System.Collections.Generic.IEnumerable<RootSymbolInfo> Results => ResultsProxy;

		/// <summary>
		/// The explicit interface member exposes the same proxy, typed as plain market symbols.
		/// </summary>
		System.Collections.Generic.IEnumerable<MarketSymbol> SymbolSearchResult.Results => ResultsProxy;

		/// <summary>
		/// Mutates the given roots by setting IsUserPermissioned. Roots that share a Symbol
		/// collapse to one, which RootSymbolHelpers.PreferDailySession picks from the stored root
		/// and the new one; roots with a null Symbol are traced and dropped. With no items it
		/// returns the shared empty enumerable and allocates no dictionary.
		/// </summary>
		private System.Collections.Generic.IEnumerable<RootSymbolInfo> GetFilteredRoots(System.Collections.Generic.IEnumerable<RootSymbolTreeLeafImpl> roots,
			string searchString, LiveMap<string, Exchange> enabledExchanges)
		{
			if (roots == null)
			{
				return EmptyEnumerable<RootSymbolTreeLeaf>.Instance;
			}

			using var enumerator = roots.GetEnumerator();
			if (enumerator.MoveNext())
			{
				var map = new System.Collections.Generic.Dictionary<string, RootSymbolTreeLeaf>();
				do
				{
					var root = enumerator.Current;
					root.IsUserPermissioned = root.GetIsUserPermissioned(enabledExchanges);
					if (root.Symbol != null)
					{
						if (map.TryGetValue(root.Symbol, out var existingRoot))
						{
							map[root.Symbol] = RootSymbolHelpers.PreferDailySession(existingRoot, root);
						} else
						{
							map[root.Symbol] = root;
						}
					} else
					{
						TraceExt.TraceError(GetType().Name, $"{nameof(GetFilteredRoots)}: Root symbol is null. Info: {root}");
					}
				} while (enumerator.MoveNext());

				var results = System.Linq.Enumerable.ToList(map.Values);
				results.TrimExcess();
				return results;
			}

			return EmptyEnumerable<RootSymbolTreeLeaf>.Instance;
		}
		protected override System.Collections.Generic.IEnumerable<RootSymbolInfo> ResultsInternal
		{
			get
			{
				if (Status == SynchronizationStatus.Synchronized)
				{
					return GetFilteredRoots(DataQuery.Items, SearchString, EnabledExchanges);
				}

				return EmptyEnumerable<RootSymbolInfo>.Instance;
			}
		}
	}
}
