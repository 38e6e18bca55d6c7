/*
 * Resolves symbols, futures roots and history requests against a market connection set, and
 * prepares the options that describe a workbook table. ConversionHelper builds a daily query cache
 * and an intraday query cache from the connection set, uses them while fetching, and releases them
 * once in Dispose. PrepareAsync resolves dynamic date ranges and then takes one of two paths. For
 * intraday requests it works out intraday timestamps. For other periods it fetches metadata, time
 * series and holidays. It then stores a serialized table description on the options and returns a
 * handle that disposes the fetched series. The curve methods resolve futures roots in parallel and
 * attach each requested date bound and precision to its root.
 */
using Microsoft.Office.Interop.Excel;

using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

using Storm.DataSource;
using Storm.Layout;
using Storm.Rtd;

using Application = Microsoft.Office.Interop.Excel.Application;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Storm.Ui.VeldeliaConversion
{
    internal class ConversionHelper
        : IConversionHelper, IDisposable
    {
        /// <summary>
        /// Handle returned by PrepareAsync. It reads the options' TimeSeries only when disposed, so
        /// it releases whatever series are stored there at that moment rather than a snapshot taken
        /// at construction.
        /// </summary>
        private class ResolvedHistoryOptions
            : IDisposable
        {
            public ResolvedHistoryOptions(IHistoryOptions options)
                => _options = options;

            public void Dispose()
            {
                // This can be null, for example when no series were stored on the options; in that
                // case there is nothing to release.
                IList<TimeSeries> resolvedData = _options.TimeSeries;
                if (resolvedData == null)
                    return;

                resolvedData.DisposeAll();
            }

            private readonly IHistoryOptions _options;
        }

        public SymbolMappingService SymbolMappingService { get; }

        /// <summary>
        /// 0 while live and 1 after Dispose has started, so the caches are disposed at most once.
        /// </summary>
        private int _state;

        /// <summary>
        /// Throws on a null connection set before any cache is created. The daily cache wraps only
        /// the IPC connection, while the intraday cache and the mapping service take the whole set.
        /// </summary>
        public ConversionHelper(Storm.DataSource.ConnectionSet connectionSet, string workbookName)
        {
            ExceptionHelpers.ThrowIfNull(connectionSet, nameof(connectionSet));

            _connectionSet = connectionSet;
            _dailyDataQueryProvider = new DailyQueryCache(connectionSet.IpcConnection);
            _getIntradayCache = new GetIntradayQueryCache(connectionSet);
            SymbolMappingService = new SymbolMappingService(connectionSet, workbookName);
        }

        /// <summary>
        /// Sends one batched request for all items, then matches each item to a response by Uri,
        /// and the first match wins. Items are assigned in order, so a missing match throws after
        /// earlier items were already updated. For example, with items A and B and a response
        /// holding only A, A gets its mapping and the exception detail reads "B =&gt; A".
        /// </summary>
        public async Task SetSymbolMappings(IList<IWithSymbolMapping> items)
        {
            List<SymbolMapping> symbolMappings = await SymbolMappingService.GetSymbolMappings(items.Select(c => new SymbolMappingRequest(c.Uri, c.Profile)));

            foreach (IWithSymbolMapping item in items)
            {
                SymbolMapping result = symbolMappings.FirstOrDefault(m => m.Uri == item.Uri);
                if (result == null)
                {
                    string detail = $"{item.Uri} => {string.Join(",", symbolMappings.Select(m => m.Uri))}";
                    throw new ApplicationException("Unexpected response in GetSymbolMapping endpoint. Detail: " + detail);
                }

                item.SymbolMapping = result;
            }
        }

        /// <summary>
        /// The token is checked only before and after the exact search and is not passed into it. A
        /// result that is not a MarketSymbolInfo comes back as null.
        /// </summary>
        public async Task<MarketSymbolInfo?> TryResolveAsync(string symbol, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = await _connectionSet.MarketConnection.AsFacet<SymbolSearchFacet>().ExactSymbolSearch(symbol);

            cancellationToken.ThrowIfCancellationRequested();

            return result as MarketSymbolInfo;
        }

        public async Task<IDisposable> PrepareAsync(Application application, IHistoryOptions historyOptions, CancellationToken cancellationToken)
        {
            TableInfo tableInfo = new();
            // Any IHistoryOptions that is not a HistoryOptions fails this cast.
            HistoryOptions options = (HistoryOptions) historyOptions;
            var connectionSet = _connectionSet;

            (IDateOptions dateOptions, bool result) = options.DateOptions.ResolveDynamicRanges();

            // ResolveDynamicRanges returns a resolved copy together with a success flag. If
            // resolution fails, nothing is fetched.
            if (!result)
                ExceptionHelpers.ThrowArgument("Invalid date options.");

            if (options.DateOptions.SelectedPeriod == AggregationType.Intraday)
            {
                // The resolved object replaces the options' dates, so the IntradayDates assignment
                // below on dateOptions also lands on options.DateOptions.
                options.DateOptions = dateOptions;

                // UI time range (whole days) used both for request filtering and intraday timestamps filtering.
                var closeStart = options.DateOptions.StartDate ?? DateTime.UtcNow;
                var closeEnd = options.DateOptions.EndDate ?? DateTime.UtcNow;
                // The range is widened to whole days. A start at 14:30 becomes 00:00:00 on the
                // same day, and an end at 09:00 becomes 23:59:59 on its day. A missing bound falls
                // back to the current UTC date.
                DateTime uiIntervalStart = new(closeStart.Year, closeStart.Month, closeStart.Day, 0, 0, 0);
                DateTime uiIntervalEnd = new(closeEnd.Year, closeEnd.Month, closeEnd.Day, 23, 59, 59);

                DateTime? dateFrom = null;
                DateTime? dateTo = null;

                IList<MarketSymbol>? metadata = null;
                IList<TimeSeries>? fetchedTimeSeries = null;
                IReadOnlyList<DateTime>? intradayResolvedDates = null;

                // With Act static data and a non-Count spec, full series are fetched and filtered
                // locally by the UI range. Otherwise the intraday dates fetcher computes the
                // timestamps.
                if (options.Preferences.StaticData == StaticDataBehavior.Act && options.DateOptions.SelectedSpecType != HistoryRequestSpecType.Count)
                {
                    metadata = await new MetaDataMultiFetcher(connectionSet.MarketConnection, options.Symbols.Select(s => s.Symbol))
                        .Start(null, cancellationToken);

                    fetchedTimeSeries = await new FetcherWrapper(connectionSet, options, _dailyDataQueryProvider)
                        .Start(null, cancellationToken);

                    // set date conditions in order to filter relevant only timestamps
                    dateFrom = uiIntervalStart;
                    dateTo = uiIntervalEnd;
                }
                else
                {
                    // A missing compression falls back to 60.
                    var intradayCompression = options.DateOptions.IntradayCompression.GetValueOrDefault(60);
                    var intradayZone = TimeZoneInfo.Local;

                    IEnumerable<DateTime>? intradayDates = await new IntradayIsoAwareDatesFetcher(
                        connectionSet,
                        options.Symbols,
                        uiIntervalStart,
                        uiIntervalEnd,
                        intradayCompression,
                        options.Preferences.BlanksStrategy,
                        intradayZone,
                        _getIntradayCache)
                        .Start(null, cancellationToken);

                    intradayResolvedDates = intradayDates?.ToArray();
                }

                // This runs when timestamps must come from the fetched series. Named keeps the
                // time zone of the first metadata symbol, Local uses the machine zone, and any
                // other setting uses UTC.
                if (intradayResolvedDates == null)
                {
                    var symbol = metadata.FirstOrDefault();
                    var zone = symbol.TryGetTimeZone();
                    switch (options.Preferences.TimeZoneDisplay)
                    {
                        case TimeZoneDisplay.Named:
                            break;
                        case TimeZoneDisplay.Local:
                            zone = TimeZoneInfo.Local;
                            break;
                        default:
                            zone = TimeZoneInfo.Utc;
                            break;
                    }

                    var resolvedDates = fetchedTimeSeries.GetDates();
                    // For non-Count specs, each UTC timestamp is converted to the display zone and
                    // kept only if it lies inside the whole-day range. For Count, the first
                    // NumOfPeriods dates (30 when unset) are taken unconverted.
                    dateOptions.IntradayDates = (options.DateOptions.SelectedSpecType != HistoryRequestSpecType.Count
                        ? resolvedDates
                            .Select(dt => TimeZoneInfo.ConvertTimeFromUtc(dt, zone))
                            .Where(dt => dateFrom <= dt && dt <= dateTo)
                        : resolvedDates.Take(options.DateOptions.NumOfPeriods ?? 30));
                    options.Metadata = metadata;
                    options.TimeSeries = fetchedTimeSeries;
                }
                else
                {
                    // The fetcher's dates are used as they are, and no metadata or series are
                    // stored on the options.
                    options.DateOptions.IntradayDates = intradayResolvedDates;
                }
            }
            else
            {
                options.DateOptions = dateOptions;

                var metadataSymbols = options.Symbols.Select(s => s.Symbol);
                var metadataFetcher = new MetaDataMultiFetcher(connectionSet.MarketConnection, metadataSymbols);
                IList<MarketSymbol> metadataList = await metadataFetcher.Start(null, cancellationToken);
                options.Metadata = metadataList;

                FetcherWrapper fetcherWrapper = new(connectionSet, options, _dailyDataQueryProvider);
                // This fetch runs with CancellationToken.None, so a cancellation requested after
                // the metadata step does not stop it.
                IList<TimeSeries> dailyTimeSeries = await fetcherWrapper.Start(null, CancellationToken.None);

                string? calendarName = options.Symbols.FirstOrDefault()?.Calendar;
                options.TimeSeries = dailyTimeSeries;

                SortedSet<DateTime> resolvedDates = dailyTimeSeries.GetDates();
                // Holidays are loaded only for Daily requests whose first symbol names a calendar,
                // and only when some dates were fetched. The window extends one year either side
                // of the data, so data running from min to max queries min minus one year through
                // max plus one year.
                if (options.DateOptions.SelectedPeriod == AggregationType.Daily && calendarName != null)
                {
                    CalendarsFacet calendarsFacet = connectionSet.MarketConnection.AsFacet<CalendarsFacet>();
                    if (resolvedDates?.Count > 0)
                    {
                        ReadOnlyArray<CalendarDayInfo> src = await calendarsFacet.GetCalendarDays(new(calendarName, CalendarType.Holiday), (Date)resolvedDates.Min.AddYears(-1), (Date)resolvedDates.Max.AddYears(1));
                        options.DateOptions.Holidays = new((from x in src select x.Date.AsDateTime));
                    }
                }

                // The fetched dates are stored whether or not holidays were loaded.
                options.DateOptions.PrefetchedDates = resolvedDates;
            }

            int calculatedPeriods = options.DateOptions.GetNumberOfPeriods();
            // A period count of zero or less means the date options matched no data, so no table
            // description is written.
            if (calculatedPeriods <= 0)
                ExceptionHelpers.Throw("No data was loaded for the given date options.");

            tableInfo.NumberOfPeriods = calculatedPeriods;
            tableInfo.NumberOfResultLeafs = options.Symbols?.Count ?? 0;
            // Sums the selected fields across symbols, so two symbols with 3 and 2 fields give 5.
            // If Symbols is null, the sum is 0.
            tableInfo.NumberOfFields = options.Symbols?.Aggregate(0, (count, s) => count += s.SelectedFields.Count()) ?? 0;
            tableInfo.MovingAverageIntervals = options.MovingAverageIntervals.ToArray();
            tableInfo.WorkbookVersion = WorkbookVersions.Current;
            // Set to 14 days after the local current date.
            tableInfo.ExpirationDate = DateTime.Today.AddDays(14);
            tableInfo.Version = this.GetType().Assembly.GetName().Version;
            tableInfo.Options = options.Preferences;
            tableInfo.DateOptions = (DateOptions)options.DateOptions;

            // The table description is serialized onto the options, where callers read it back.
            options.Description = PropertyStore.Save(tableInfo);

            // The caller owns this handle, and disposing it releases the series stored above.
            return new ResolvedHistoryOptions(options);
        }

        public async Task<SelectedForwardCurveSymbol?> ResolveCurveSymbol(string symbol, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var rootSymbol = _connectionSet.MarketConnection.ResolveFuturesRoot(symbol);
            // The wait on the resolved root is tied to the token, and the root object itself is
            // passed to the result.
            await rootSymbol.WithCancellation(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            return new SelectedForwardCurveSymbol(rootSymbol, _connectionSet.MarketConnection);
        }

        public async Task<SelectedForwardCurveSymbol[]> ResolveForwardCurveSymbolsAsync(IEnumerable<(string, ICurveDate, ICurveDate, Ellevo.Data.SymbolPrecision)> symbolInfos, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Roots are resolved concurrently, one task per input tuple. Item1 is the symbol,
            // Item2 and Item3 are the curve date bounds, and Item4 is the precision. Results keep
            // the input order, and one failing or cancelled task faults the whole call.
            SelectedForwardCurveSymbol[] items = await Task.WhenAll(symbolInfos.Select(async i =>
            {
                var rootSymbol = _connectionSet.MarketConnection.ResolveFuturesRoot(i.Item1);
                await rootSymbol;
                cancellationToken.ThrowIfCancellationRequested();

                var SelectedSymbol = new SymbolData(new SymbolDataBuilder()
                {
                    Symbol = rootSymbol.Symbol,
                    ValueType = ForwardCurveValueType.Price,
                });

                return new SelectedForwardCurveSymbol(rootSymbol, _connectionSet.MarketConnection, SelectedSymbol, i.Item2, i.Item3) { SelectedPrecision = i.Item4 };
            }).ToArray());

            cancellationToken.ThrowIfCancellationRequested();

            return items;
        }

        public async Task<SelectedCurveSeriesSymbol[]> ResolveCurveSeriesSymbolsAsync(IEnumerable<(string, ICurveDate, ICurveDate, Ellevo.Data.SymbolPrecision)> symbolInfos, RescaleAggregationType? rescaleAggregationType, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // This matches the forward-curve method, except that the rescale aggregation is passed
            // through to each symbol's data.
            SelectedCurveSeriesSymbol[] items = await Task.WhenAll(symbolInfos.Select(async i =>
            {
                var rootSymbol = _connectionSet.MarketConnection.ResolveFuturesRoot(i.Item1);
                await rootSymbol;
                cancellationToken.ThrowIfCancellationRequested();

                var SelectedSymbol = new SymbolData(new SymbolDataBuilder()
                {
                    Symbol = rootSymbol.Symbol,
                    ValueType = ForwardCurveValueType.Price,
                    RescaleAggregation = rescaleAggregationType
                });

                return new SelectedCurveSeriesSymbol(_connectionSet, rootSymbol, SelectedSymbol, i.Item2, i.Item3) { SelectedPrecision = i.Item4 };
            }).ToArray());

            cancellationToken.ThrowIfCancellationRequested();

            return items;
        }

        public async Task<(IEnumerable<CurveSeriesSymbolData>, ExpirationDatesData)> GetCurveSeriesSymbolsDataAndExpirationDates(VeldeliaSymbolFrequency frequency, IEnumerable<ISelectedCurveSeriesSymbol> symbols, TimeZoneDisplay timeZone, CancellationToken cancellationToken, bool displayDates = true, bool skipWeekends = true, Date? from = null, Date? to = null)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fetcher = new CurveSeriesFetcher(_connectionSet, frequency, symbols, timeZone, displayDates, skipWeekends, from, to);
                var result = await fetcher.Start(null, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // The expiration dates are read from the same fetcher after Start has finished, so
                // they belong to this request.
                return (result, fetcher.ExpirationDates);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<IReadOnlyList<ForwardCurveDate>> GetExpirationDatesAsync(SelectedForwardCurveSymbol[] symbols, TimeZoneDisplay timeZone, bool skipWeekends, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fetcher = new ForwardCurveFetcher(_connectionSet.IpcConnection, symbols, timeZone, skipWeekends);
            var result = await fetcher.Start(null, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // A result that is already a read-only list is returned as is; any other result is
            // copied into an array.
            return result as IReadOnlyList<ForwardCurveDate> ?? result.ToArray();
        }

        public void Dispose()
        {
            // Only the call that moves the state from 0 to 1 disposes the caches; repeated or
            // concurrent calls return at once. The connection set is not disposed here.
            if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
                return;

            _dailyDataQueryProvider.Dispose();
            _getIntradayCache.Dispose();
        }

        private readonly Storm.DataSource.ConnectionSet _connectionSet;
        /// <summary>
        /// This is the daily cache created in the constructor and passed to every FetcherWrapper,
        /// so series queries within this helper share it.
        /// </summary>
        private readonly IDailyDataQueryProvider _dailyDataQueryProvider;
        private readonly GetIntradayQueryCache _getIntradayCache;
    }
}
