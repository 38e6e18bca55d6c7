/*
 * Provides query context sources whose context never changes, with one shared instance for each
 * standard context.
 */
using Ellevo.Data;

namespace Storm.Layout
{
    public sealed class StaticQueryContextSource : IQueryContextSource
    {
        public QueryContext QueryContext { get; }
        /// <summary>
        /// Handlers are discarded on add, so subscribers are never called and never retained.
        /// </summary>
        public event QueryContextChangedHandler QueryContextChanged {
            add { }
            remove { }
        }

        public StaticQueryContextSource(QueryContext queryContext) {
            QueryContext = queryContext;
        }
    }

    public static class QueryContextSources
    {
        public static IQueryContextSource Quote { get; } = new StaticQueryContextSource(QueryContexts.Quote);
        public static IQueryContextSource Daily { get; } = new StaticQueryContextSource(QueryContexts.Daily);
        public static IQueryContextSource Intraday { get; } = new StaticQueryContextSource(QueryContexts.Intraday);
        public static IQueryContextSource Tick { get; } = new StaticQueryContextSource(QueryContexts.Tick);
        /// <summary>
        /// ForwardCurve wraps the Curve query context.
        /// </summary>
        public static IQueryContextSource ForwardCurve { get; } = new StaticQueryContextSource(QueryContexts.Curve);
    }
}
