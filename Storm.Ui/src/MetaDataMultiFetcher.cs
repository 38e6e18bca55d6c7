/*
 * Looks up metadata for a list of market symbol names all at once and returns it in input order.
 * Progress is reported as each lookup finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Data;

namespace Storm.Ui;

public class MetaDataMultiFetcher : ICombinedFetcher<IList<MarketSymbol>>
{
    private MarketConnection _connection;
    private IEnumerable<string> _symbols;

    public MetaDataMultiFetcher(MarketConnection connection, IEnumerable<string> symbols)
    {
        _connection = connection;
        _symbols = symbols;
    }

    public async Task<IList<MarketSymbol>> Start(IProgress<FetcherProgress> progress = null, CancellationToken ct = default)
    {
        progress?.Report(new FetcherProgress(0, "Downloading metadata"));

        // (index, symbol) tasks
        var tasks = _symbols.Select(
            async (s, i) =>
            {
                var symbol = _connection.Resolve(s);

                // Errors from the lookup are swallowed here so that one failing symbol cannot
                // fault the wait loop; the resolve result is returned either way.
                try
                {
                    await symbol;
                }
                catch
                {
                }

                return (i, symbol);
            }).ToList();

        var pending = tasks.Count;

        var resolvedSymbols = new MarketSymbol[pending];

        var done = 0;
        while (tasks.Count > 0)
        {
            // Cancellation is checked only between completions.
            ct.ThrowIfCancellationRequested();

            var t = await Task.WhenAny(tasks);
            tasks.Remove(t);

            done++;
            // For example, 1 of 4 done gives 25; an empty symbol list never enters the loop, so
            // there is no division by zero.
            var percentage = (done * 100) / pending;
            progress?.Report(new FetcherProgress(percentage, "Downloading metadata"));

            var (index, symbol) = await t;
            resolvedSymbols[index] = symbol;
        }

        return resolvedSymbols.ToList();
    }
}
