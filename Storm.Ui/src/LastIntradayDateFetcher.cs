using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm.Ui
{
    /// <summary>
    /// The time, in UTC, of the last intraday bar that any of a table's symbols has (the "now" of a static intraday table,
    /// <see cref="InsertTimeSeriesWindow"/>); null when none has one.
    /// </summary>
    internal class LastIntradayDateFetcher : ICombinedFetcher<DateTime?>
    {
        private readonly IList<MarketSymbol> _metadata;
        private readonly AsyncServerConnection _connection;

        public LastIntradayDateFetcher(IList<MarketSymbol> metadata, AsyncServerConnection connection)
        {
            _metadata = metadata;
            _connection = connection;
        }

        public async Task<DateTime?> Start(IProgress<FetcherProgress> progress = null, CancellationToken ct = default)
        {
            progress?.Report(new FetcherProgress(0, "Downloading the last intraday date"));

            DateTime? last = null;
            var symbols = _metadata.Where(m => m != null).Select(m => m.Symbol).ToList();
            for (var i = 0; i < symbols.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var symbol = symbols[i];
                var times = await QueryGenerators.GetIntraday(_connection).Async
                    .Where(row => row.PriceSymbol == symbol && row.DaysBack == 1)
                    .Select(row => row.TradeDateTimeUtc);
                foreach (var time in times.Where(t => t.HasValue))
                    if (last == null || time > last)
                        last = time;

                progress?.Report(new FetcherProgress((i + 1) * 100 / symbols.Count, "Downloading the last intraday date"));
            }

            return last;
        }
    }
}
