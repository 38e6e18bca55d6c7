/*
 * Collects the distinct intraday timestamps returned for a group of symbols within a date-time
 * window. The constructors fix the widened request window, the interval and the missing-bar mode.
 * Start resolves a time zone if none was supplied, then creates one query per symbol through the
 * query provider. It merges the returned times as each query finishes, reports progress, and
 * disposes every query. The result keeps only times that, converted from UTC into that zone, fall
 * between the caller's start and stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui
{
    internal class IntradayIsoAwareDatesFetcher : ICombinedFetcher<IEnumerable<DateTime>>
    {
        private readonly TimeOfDay _requestStartTime;
        private readonly TimeOfDay _requestStopTime;
        private readonly MissingBarOptions _missingBarOptions;
        private readonly ConnectionSet _connections;
        private readonly int _minutes;
        private readonly DateTime _startDate;
        private readonly DateTime _stopDate;
        /// <summary>
        /// The request window is the caller's window widened by two days on each side. This lets
        /// the final time-zone filter still see times whose UTC value lies outside the local
        /// bounds.
        /// </summary>
        private readonly DateTime _requestStartDateTime;
        private readonly DateTime _requestStopDateTime;
        private readonly IGetIntradayQueryProvider _queryProvider;
        private Date _requestStartDate;
        private Date _requestStopDate;
        /// <summary>
        /// A sorted set, so a time returned for several symbols appears once and the result comes
        /// out in ascending order.
        /// </summary>
        private SortedSet<DateTime> _dates = new SortedSet<DateTime>();
        private IEnumerable<IAsyncQueryResult<DateTime>> _results = new List<IAsyncQueryResult<DateTime>>();
        private IEnumerable<SymbolData> _symbols;
        /// <summary>
        /// Null until a time-zone constructor sets it or Start looks it up.
        /// </summary>
        private TimeZoneInfo _timeZone;
        private int _done;

        public IntradayIsoAwareDatesFetcher(ConnectionSet connections,
                                            IEnumerable<SymbolData> symbols,
                                            DateTime startDateTime,
                                            DateTime stopDateTime,
                                            int minutes,
                                            BlanksStrategy missingBarOptions = BlanksStrategy.IncludingMissingData,
                                            IGetIntradayQueryProvider queryProvider = null)
        {
            _connections = connections;
            _symbols = symbols;
            _startDate = startDateTime;
            _stopDate = stopDateTime;
            _minutes = minutes;
            // DontUse and UseBlanks request DatesOnly. Every other value, including the default
            // IncludingMissingData, requests PricesOnly.
            _missingBarOptions = missingBarOptions == BlanksStrategy.DontUse || missingBarOptions == BlanksStrategy.UseBlanks
                                     ? MissingBarOptions.DatesOnly
                                     : MissingBarOptions.PricesOnly;

            // For example, a start of day 10 09:30 and a stop of day 12 16:00 give request bounds
            // of day 8 09:30 and day 14 16:00. The query receives date and time of day separately.
            _requestStartDateTime = _startDate.AddDays(-2);
            _requestStopDateTime = _stopDate.AddDays(2);
            _requestStartDate = new Date(_requestStartDateTime);
            _requestStopDate = new Date(_requestStopDateTime);
            _requestStartTime = new TimeOfDay(_requestStartDateTime.Hour,
                                              _requestStartDateTime.Minute,
                                              _requestStartDateTime.Second,
                                              0);
            _requestStopTime = new TimeOfDay(_requestStopDateTime.Hour,
                                             _requestStopDateTime.Minute,
                                             _requestStopDateTime.Second,
                                             0);
            // Without an injected provider, each fetcher creates its own GetIntradayQueryProvider.
            _queryProvider = queryProvider ?? new GetIntradayQueryProvider(connections);
        }

        public IntradayIsoAwareDatesFetcher(ConnectionSet connections,
                                            IEnumerable<SymbolData> symbols,
                                            DateTime startDateTime,
                                            DateTime stopDateTime,
                                            int minutes,
                                            BlanksStrategy blanksStrategy,
                                            TimeZoneInfo timeZone,
                                            IGetIntradayQueryProvider queryProvider = null)
            :
            this(connections, symbols, startDateTime, stopDateTime, minutes, blanksStrategy, queryProvider)
        {
            // Runs after the chained constructor, so Start skips the time-zone lookup unless this
            // value is null.
            _timeZone = timeZone;
        }

        public IntradayIsoAwareDatesFetcher(ConnectionSet connections,
                                            IEnumerable<SelectedSymbol> symbols,
                                            DateTime startDateTime,
                                            DateTime stopDateTime,
                                            int minutes,
                                            BlanksStrategy blanksStrategy,
                                            IGetIntradayQueryProvider queryProvider = null)
            :
            this(connections,
                 symbols.Select(x => x.AsSymbolData(in QueryContexts.Intraday)),
                 startDateTime,
                 stopDateTime,
                 minutes,
                 blanksStrategy,
                 queryProvider)
        {
        }

        /// <summary>
        /// Unlike the overload above, blanksStrategy comes before minutes here.
        /// </summary>
        public IntradayIsoAwareDatesFetcher(ConnectionSet connections,
                                            IEnumerable<SelectedSymbol> symbols,
                                            DateTime startDateTime,
                                            DateTime stopDateTime,
                                            BlanksStrategy blanksStrategy,
                                            int minutes,
                                            TimeZoneInfo timeZone,
                                            IGetIntradayQueryProvider queryProvider = null)
            :
            this(connections, symbols, startDateTime, stopDateTime, minutes, blanksStrategy, queryProvider)
        {
            _timeZone = timeZone;
        }

        private IAsyncQueryResult<DateTime> GetQuery(SymbolData symbolData)
        {
            // Every symbol gets the same interval, mode and widened window; only symbol and ISO
            // parameters vary.
            return _queryProvider.Get(
                    symbolData.Symbol,
                    symbolData.IsoParams,
                    _minutes,
                    _missingBarOptions,
                    _requestStartDate,
                    _requestStopDate,
                    _requestStartTime,
                    _requestStopTime);
        }

        public async Task<IEnumerable<DateTime>> Start(IProgress<FetcherProgress> progress = null,
                                                       CancellationToken ct = default)
        {
            progress?.Report(new FetcherProgress(0, "Downloading intraday dates"));

            if (_timeZone == null)
            {
                // Looks up zones for all symbols but uses only the first result, falling back to
                // the local zone when it is null. With no symbols, First throws.
                var timeZoneFetcher = new IntradayTimeZoneFetcher(_symbols.Select(x => x.Symbol), _connections.MarketConnection);
                timeZoneFetcher.Start();
                await timeZoneFetcher;
                _timeZone = timeZoneFetcher.Results.First().Item2 ?? TimeZoneInfo.Local;
            }

            // ToList creates every query now and fixes the list that the finally block disposes.
            _results = _symbols.Select(GetQuery).ToList();

            try
            {
                var tasks = _results.Select(r => r.AsTask()).ToList();
                // Never completes on its own; it ends as canceled only when ct is canceled, which
                // lets the loop stop waiting on pending queries.
                var cancelTask = Task.Delay(Timeout.Infinite, ct);

                while (tasks.Count > 0)
                {
                    var any = Task.WhenAny(tasks);
                    // Waits for the next finished query or for cancellation. The check below then
                    // turns cancellation into OperationCanceledException.
                    await Task.WhenAny(any, cancelTask);
                    ct.ThrowIfCancellationRequested();
                    var task = await any;
                    tasks.Remove(task);
                    _done++;
                    // Integer percent: 3 of 4 symbols done gives 300 / 4 = 75.
                    var percent = _done * 100 / _symbols.Count();

                    progress?.Report(new FetcherProgress(percent, "Downloading intraday dates"));

                    // The task has already completed, so this yields its times or rethrows that
                    // query's exception, which ends the loop.
                    var dates = await task;

                    _dates.UnionWith(dates.Where(x => x >= _requestStartDateTime && x <= _requestStopDateTime));
                }
            }
            finally
            {
                // Runs on success, cancellation or failure, so every query created in Start is
                // disposed.
                foreach (IAsyncQueryResult<DateTime> query in _results)
                {
                    query.Dispose();
                }
            }

            // The filter is deferred and runs when the result is enumerated. With a UTC-5 zone, a
            // stored 14:30 UTC becomes 09:30 and is kept when the start is 09:30.
            return _dates.Where(x =>
                                    TimeZoneInfo.ConvertTimeFromUtc(x, _timeZone) >= _startDate
                                    && TimeZoneInfo.ConvertTimeFromUtc(x, _timeZone) <= _stopDate);
        }
    }
}
