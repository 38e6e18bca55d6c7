using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public static class SymbolSelectionHelpers
    {
        /// <summary>
        /// The query context that symbols selected in <paramref name="selectionContext"/> are shown for: a quote's, or
        /// else the one of the period that <paramref name="aggregationSpecSource"/> gives, as it changes.
        /// </summary>
        public static IQueryContextSource ToQueryContextSource(SymbolSelectionContext selectionContext, IAggregationSpecSource aggregationSpecSource)
            => selectionContext is SymbolSelectionContext.Quote or SymbolSelectionContext.QuoteShared
                ? QueryContextSources.Quote
                : new AggregationQueryContextSource(aggregationSpecSource);

        /// <summary>
        /// The symbols as a history table writes them (see <see cref="SelectedSymbol.MakeSymbolData"/>).
        /// </summary>
        public static IList<SymbolData> MakeSymbolData(this IEnumerable<SelectedSymbol> symbols, QueryContext queryContext,
            FieldAggregationMethod defaultFieldAggregationMethod, string calendar)
            => symbols.Select(s => s.MakeSymbolData(queryContext, defaultFieldAggregationMethod, calendar)).ToList();

        private sealed class AggregationQueryContextSource : IQueryContextSource
        {
            private readonly IAggregationSpecSource _source;

            public AggregationQueryContextSource(IAggregationSpecSource source)
            {
                _source = source;
                QueryContext = QueryContext.From(source.AggregationSpec);
                source.AggregationSpecChanged += OnAggregationSpecChanged;
            }

            public QueryContext QueryContext { get; private set; }

            public event QueryContextChangedHandler QueryContextChanged;

            private void OnAggregationSpecChanged(object sender)
            {
                var oldValue = QueryContext;
                QueryContext = QueryContext.From(_source.AggregationSpec);
                if (QueryContext != oldValue)
                    QueryContextChanged?.Invoke(this, oldValue, QueryContext);
            }
        }
    }
}
