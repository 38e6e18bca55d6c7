/*
 * Downloads one time series per symbol at the same time and lines them all up on one shared,
 * sorted list of timestamps. Start creates one fetcher per symbol, tagged with the symbol's index.
 * It then awaits the fetchers in the order they finish, reporting progress each time, and stores
 * each result at its symbol's index so the output keeps the order of the symbol list. Each fetch
 * returns a series and a function that maps that series onto the common time list. Cancellation is
 * checked between completions; when requested, every fetcher is asked to cancel and then the
 * exception is thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;
using System.Collections.Generic;

namespace Storm.Ui;

internal class FetcherWrapper : ICombinedFetcher<IList<TimeSeries>>
{
    private IList<(int, TimeSeriesFetcher)> _timeSeriesFetchers;
    private IList<TimeSeries> _timeSeries;
    private readonly ConnectionSet _connections;
    private readonly IHistoryOptions _historyOptions;
    /// <summary>
    /// Holds one date option per symbol, looked up by symbol index; the second constructor repeats
    /// the shared option once for each symbol.
    /// </summary>
    private readonly IList<IDateOptions> _dateOptions;
    private readonly IDailyDataQueryProvider _dailyDataQueryProvider;

    /// <summary>
    /// A field rather than a local, so the count carries across calls to Start on the same
    /// instance.
    /// </summary>
    private int _done = 0;

    public FetcherWrapper(ConnectionSet connections, IHistoryOptions historyOptions,
                          IList<IDateOptions> dateOptions,
                          IDailyDataQueryProvider dailyDataQueryProvider)
    {
        _connections = connections;
        _historyOptions = historyOptions;
        _dateOptions = dateOptions;
        _dailyDataQueryProvider = dailyDataQueryProvider;
    }

    public async Task<IList<TimeSeries>> Start(IProgress<FetcherProgress> progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(new FetcherProgress(0, "Downloading time series..."));

        var symbols = _historyOptions.Symbols;
        var preferences = _historyOptions.Preferences;

        // Start all
        _timeSeriesFetchers = symbols.Select((symbol, symbolIndex) => (symbolIndex,
            new TimeSeriesFetcher(_connections, preferences, _dateOptions[symbolIndex], symbol, _dailyDataQueryProvider))).ToList();

        // Each continuation tags its result with the symbol index, so results that arrive out of
        // order still land in the right slot of pairs.
        var firstResults = _timeSeriesFetchers
                                        .Select(f => f.Item2.Result.ContinueWith(
                                            a => (f.Item1, a.Result)))
                                        .ToList();

        var pending = new List<Task<(int, (TimeSeries, Func<TimeSeries, List<DateTime>, TimeSeries>))>>(firstResults);

        var pairs = new (TimeSeries, Func<TimeSeries, List<DateTime>, TimeSeries>)[pending.Count];


        while (pending.Count > 0)
        {
            CancelIfRequested(cancellationToken);

            var completedTask = await Task.WhenAny(pending);
            pending.Remove(completedTask);
            var (i, result) = await completedTask;

            pairs[i] = result;
            _done++;

            // Integer percentage over the symbol count; for example, 2 of 3 symbols done gives 200
            // / 3 = 66.
            var percentage = (_done * 100) / _historyOptions.Symbols.Count;
            progress?.Report(new FetcherProgress(percentage, "Downloading time series"));
        }


        var sortedTimes = pairs.SelectMany(x => x.Item1, (x, y) => y.Time).Distinct().ToList();

        // In DailyOnly mode only the times present in every symbol's series are kept. Each series
        // is made distinct first so a time repeated inside one series counts once; with 3 symbols,
        // a time found in only 2 series is dropped.
        if (_historyOptions.DateOptions.DailyLastMode == DailyLastMode.DailyOnly)
        {
            var grouping = pairs.SelectMany(x => x.Item1.Select(y => y.Time).Distinct()).GroupBy(x => x);

            sortedTimes = grouping.Where(g => g.Count() == symbols.Count)
                                  .Select(g => g.Key)
                                  .ToList();
        }

        sortedTimes.Sort();

        // Each series' own mapping function reshapes it onto the shared sorted times, in symbol
        // order.
        _timeSeries = pairs.Select(x => x.Item2(x.Item1, sortedTimes)).ToList();


        _timeSeries.FirstOrDefault(x => x.Status == SynchronizationStatus.Failed);

        return _timeSeries;
    }

    public FetcherWrapper(ConnectionSet connections, IHistoryOptions historyOptions,
                          IDailyDataQueryProvider dailyDataQueryProvider = null)
        : this(connections, historyOptions, Enumerable.Repeat(historyOptions.DateOptions, historyOptions.Symbols.Count).ToList(), dailyDataQueryProvider)
    {
    }

    /// <summary>
    /// Asks every fetcher to cancel before throwing, so downloads still in flight are told to stop.
    /// </summary>
    private void CancelIfRequested(CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            _timeSeriesFetchers.Iter(fetcher =>
            {
                fetcher.Item2.TryCancel();
            });

            ct.ThrowIfCancellationRequested();
        }
    }
}
