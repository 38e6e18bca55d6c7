/*
 * Wraps a symbol resolution query in a task that completes once the query reports a non-default
 * synchronization status, checking again on each property change, and that can be cancelled before
 * then.
 */
using System.Threading.Tasks;
using Ellevo.Data;

namespace Storm.Ui
{
    internal class MetadataFetcher : Fetcher<MarketSymbol>
    {
        readonly TaskCompletionSource<MarketSymbol> _source;
        readonly Task<MarketSymbol> _task;

        public MetadataFetcher(MarketConnection connection, string symbol)
        {
            var query = connection.Resolve(symbol);

            _source = new TaskCompletionSource<MarketSymbol>();
            _task = _source.Task;

            query.PropertyChanged += (x, y) => TrySetResult(query);

            // Checks right away as well, for a query whose status was already set before the
            // handler was attached.
            TrySetResult(query);
        }

        private void TrySetResult(SymbolResolutionResult query)
        {
            if (_task.IsCanceled || query.Status == default(SynchronizationStatus))
            {
                return;
            }

            MarketSymbol symbol = query;
            // TrySetResult makes later property changes harmless once the task has completed.
            _source.TrySetResult(symbol);
        }

        public Task<MarketSymbol> Result
        {
            get { return _task; }
        }

        public bool TryCancel()
        {
            // Returns false if a result was already set or the task was already cancelled.
            return _source.TrySetCanceled();
        }
    }
}
