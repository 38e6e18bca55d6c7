/*
 * Runs the full fetch for a list of curve symbols and also computes the date axis exposed as
 * ExpirationDates. Start creates one CurveSeriesSymbolFetcher per symbol and runs the phases in
 * sequence with progress: symbol resolution, the symbols' own synchronization, then field
 * resolution. It then creates one date fetcher per curve date, loads them all concurrently, and
 * converts the results. ExpirationDates is built at the end of Start from the series dates or a
 * merge of them, filtered to the requested day range. For intraday data the bounds are first
 * converted to UTC.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.Layout;
using System.Threading;
using static Ellevo.Data.TorriRix.SymbolDataExtender;

namespace Storm.Ui
{
  /// <summary>
  /// Class for fetching all data for a listed range of symbols.
  /// Progress is reported in the IProgress callback.
  /// </summary>
  internal partial class CurveSeriesFetcher
    : ICombinedFetcher<IEnumerable<CurveSeriesSymbolData>>
  {
    /// <summary>
    /// Lets Merge order the heap's enumerators by the date each one currently points at.
    /// </summary>
    private static readonly DateEnumeratorComparer __dateComparer = new();

    private readonly ConnectionSet _connection;
    private readonly IEnumerable<ISelectedCurveSeriesSymbol> _symbols;
    private readonly bool _displayDates;
    private readonly bool _skipWeekends;
    private readonly TimeZoneDisplay _timeZone;
    private readonly VeldeliaSymbolFrequency? _frequency;
    private readonly DateTime? _from;
    private readonly DateTime? _to;
    private readonly DateTime? _requestStartDate;
    private readonly DateTime? _requestStopDate;

    public CurveSeriesFetcher(
        ConnectionSet connection, VeldeliaSymbolFrequency? frequency, IEnumerable<ISelectedCurveSeriesSymbol> symbols,
        TimeZoneDisplay timeZone, bool displayDates = true, bool skipWeekends = true,
        Date? from = null, Date? to = null)
    {
      ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
      _connection = connection;
      // Setting a display frequency forces dates to be displayed, whatever displayDates says.
      _displayDates = displayDates || frequency is not null;
      _frequency = frequency;
      _symbols = symbols;
      _skipWeekends = skipWeekends;
      // The filter range covers whole days. Days 10 to 12 become 00:00:00 on day 10 through
      // 23:59:59 on day 12, while the server request below spans days 8 to 14.
      _from = from is null ? null : new DateTime(from.Value.Year, from.Value.Month, from.Value.Day, 0, 0, 0);
      _to = to is null ? null : new DateTime(to.Value.Year, to.Value.Month, to.Value.Day, 23, 59, 59);
      var requestStart = from?.AddDays(-2);
      _requestStartDate = requestStart is null ? null : (DateTime)requestStart;
      var requestStop = to?.AddDays(2);
      _requestStopDate = requestStop is null ? null : (DateTime)requestStop;

      _timeZone = timeZone;
    }

    public ExpirationDatesData? ExpirationDates { get; private set; }

    /// <summary>
    /// With no symbol frequency, aggregation is used if set, else interpolation. Otherwise a
    /// coarser timeline aggregates and an equal or finer one interpolates; if the chosen setting is
    /// unset, reading its Value throws.
    /// </summary>
    private static string MakeRescaleFormula(ISelectedCurveSeriesSymbol symbol, string symbolExpression, VeldeliaSymbolFrequency timeLineFrequency, VeldeliaSymbolFrequency? symbolFrequency)
    {
      if (symbolFrequency is null)
      {
        if (symbol.RescaleAggregation.HasValue)
        {
          return timeLineFrequency.MakeRescaleFormula(symbolExpression, symbol.RescaleAggregation.Value);
        }
        else if (symbol.RescaleInterpolation.HasValue)
        {
          return timeLineFrequency.MakeRescaleFormula(symbolExpression, symbol.RescaleInterpolation.Value);
        }
        else
        {
          ExceptionHelpers.Throw("Invalid rescale parameters.");
        }
      }

      if (timeLineFrequency.IsCoarserThan(symbolFrequency))
      {
        return timeLineFrequency.MakeRescaleFormula(symbolExpression, symbol.RescaleAggregation!.Value);
      }
      else
      {
        return timeLineFrequency.MakeRescaleFormula(symbolExpression, symbol.RescaleInterpolation!.Value);
      }
    }

    /// <summary>
    /// With no display frequency, the axis is the first symbol's first series, and intraday is
    /// judged from that symbol's native or curve-date frequency. With a display frequency, the
    /// dates of all series are merged.
    /// </summary>
    private static (IEnumerable<DateTime> expirations, bool isIntraday) GetExpirationDates(
         VeldeliaSymbolFrequency? displayFrequency, IEnumerable<CurveSeriesSymbolData> symbols)
    {
      if (symbols.IsEmpty())
      {
        return (EmptyEnumerable<DateTime>.Instance, IsIntraday(displayFrequency));
      }

      if (displayFrequency is null)
      {
        var first = symbols.First();

        // A failed first symbol yields an empty axis rather than dates from other symbols.
        if (first.Status != GetResponseStatus.Success || first.Series.Length == 0)
        {
          return (EmptyEnumerable<DateTime>.Instance, IsIntraday(displayFrequency));
        }

        var series = first.Series[0];
        var frequency = first.Symbol.NativeFrequency 
                     ?? (series.CurveDate is not null && first.Symbol.CurveDateFrequencies.TryGetValue(series.CurveDate, out var freq) ? freq : null);

        return (series.Data.Select(dr => dr.Date), IsIntraday(frequency));
      }

      return (Merge(symbols.SelectMany(s => s.Series).Select(cs => cs.Data.Select(d => d.Date))), IsIntraday(displayFrequency));
    }

    /// <summary>
    /// Only second and minute frequencies count as intraday; a null frequency counts as not
    /// intraday.
    /// </summary>
    private static bool IsIntraday(VeldeliaSymbolFrequency? frequency) => frequency?.FrequencyType is
      VeldeliaSymbolFrequencyType.Seconds or VeldeliaSymbolFrequencyType.Minutes;
    
    /// <summary>
    /// Lazily merges several date columns into one, each column assumed ascending. Duplicates are
    /// dropped because equal dates come off the heap one after another, so [1,3] and [2,3] give 1,
    /// 2, 3.
    /// </summary>
    private static IEnumerable<DateTime> Merge(
       IEnumerable<IEnumerable<DateTime>> symbolColumns)
    {
      var heap = new BinaryHeap<IEnumerator<DateTime>>(__dateComparer);

      foreach (var symbolColumn in symbolColumns)
      {
        var enumerator = symbolColumn.GetEnumerator();

        if (enumerator.MoveNext())
        {
          heap.Push(enumerator);
        }
        else
        {
          // Empty columns are disposed at once and never enter the heap.
          enumerator.Dispose();
        }
      }

      // Starts at MaxValue so the first popped date is always yielded unless it equals MaxValue.
      var previous = DateTime.MaxValue;

      while (heap.Count > 0)
      {
        var top = heap.Pop();
        var currentDate = top.Current;

        if (previous != currentDate)
        {
          yield return currentDate;
          previous = currentDate;
        }

        // The popped enumerator is advanced and pushed back, or disposed once it is exhausted.
        if (top.MoveNext())
        {
          heap.Push(top);
        }
        else
        {
          top.Dispose();
        }
      }
    }

    private static async Task ResolveSyncStatus(WithSynchronizationStatus withStatus)
    {
      // Adapts the awaitable status object to a Task so FetcherUtils.WhenAll can wait on it.
      await withStatus;
      return;
    }

    private sealed class DateEnumeratorComparer : IComparer<IEnumerator<DateTime>>
    {
      public int Compare(IEnumerator<DateTime>? x, IEnumerator<DateTime>? y)
      {
        return x!.Current.CompareTo(y!.Current);
      }
    }

    public async Task<IEnumerable<CurveSeriesSymbolData>> Start(IProgress<FetcherProgress>? progress = null, CancellationToken ct = default)
    {
      var fetchers = _symbols.Select(s => new CurveSeriesSymbolFetcher(s)).ToArray();

      // Each phase finishes for every symbol before the next one starts.
      await FetcherUtils.WhenAll(fetchers.Select(s => s.ResolveSymbolAsync()), progress, ct, "Downloading symbol information.").ConfigureAwait(true);

      await FetcherUtils.WhenAll(_symbols.OfType<WithSynchronizationStatus>().Select(ResolveSyncStatus).ToArray(), progress, ct, "Downloading symbol information.").ConfigureAwait(true);

      await FetcherUtils.WhenAll(fetchers.Select(s => s.ResolveFieldAsync()), progress, ct, "Resolving fields.").ConfigureAwait(true);

      var first = true;

      foreach (var fetcher in fetchers)
      {
        var curveDates = fetcher.Symbol.GetCurveDates(_skipWeekends);
        // With two or more curve dates the Final version is used; with fewer, the symbol's
        // selected version.
        var curveVersion = curveDates.HasAtLeast(2) ? CurveVersionLabel.Final : fetcher.Symbol.SelectedVersion;
        var fetchers2 = curveDates.Select(cd => new CurveDateSeriesFetcher()
        {
          CurveDate = cd,
          CurveVersion = curveVersion,
          IncludePriceSymbol = !_displayDates & first
        });
        var errorFetchers = curveDates.Select(cd => new CurveDateSeriesFetcher(SynchronizationStatus.Error, fetcher.ErrorMessage)
        {
          CurveDate = cd,
          CurveVersion = curveVersion,
        });


        // A symbol that failed resolution gets Error date fetchers carrying its message. Only the
        // chosen sequence is built, by ToArray below.
        var series = fetcher.Status == SynchronizationStatus.Success ? fetchers2 : errorFetchers;

        fetcher.SeriesFetchers = series.ToArray();

        first = false;
      }

      // Every curve date of every symbol loads concurrently over the widened request range.
      await FetcherUtils.WhenAll(
          fetchers.SelectMany(s => s.SeriesFetchers.Select(sf =>
              sf.LoadDataAsync(_connection.IpcConnection, _frequency, s.Symbol, _requestStartDate, _requestStopDate, _timeZone, s.KeySpec, s.ResolvedField, s.Conversions))).ToArray(),
              progress, ct, "Downloading curve series data.").ConfigureAwait(true);

      var symbolData = fetchers.Select(sf => sf.ToSymbolData()).ToArray();
      // Finds the flagged date fetcher; when none is flagged, the price labels are empty.
      var first1 = fetchers.SelectMany(s => s.SeriesFetchers).FirstOrDefault(sf => sf.IncludePriceSymbol);

      var expirations = (first1?.Data.Select(fv => fv.Get<string>(0)!)) ?? EmptyEnumerable<string>.Instance;
      var exps = GetExpirationDates(_frequency, symbolData);

      var utcFrom = _from;
      var utcTo = _to;

      var isIntraday = exps.isIntraday;

      // Non-intraday bounds are left unconverted. For intraday, Utc means no conversion, and
      // Publisher falls back to local time when no exchange zone is found.
      TimeZoneInfo? offset = TimeZoneInfo.Local;

      if (isIntraday)
      {
        offset = _timeZone switch
        {
          TimeZoneDisplay.Utc => null,
          TimeZoneDisplay.Publisher => await GetPublisherTimeZone(_connection.MarketConnection, _symbols.First()).ConfigureAwait(true) ?? TimeZoneInfo.Local,
          TimeZoneDisplay.Local => TimeZoneInfo.Local,
          _ => throw new Exception($"Missing case for {_timeZone.ToString()}"),
        };

        if (offset != null)
        {
          // Bounds become UTC in the chosen zone, so with a +02:00 zone 00:00 on day 10 becomes
          // 22:00 on day 9.
          utcFrom = utcFrom.HasValue ? TimeZoneInfo.ConvertTimeToUtc(utcFrom.Value, offset) : null;
          utcTo = utcTo.HasValue ? TimeZoneInfo.ConvertTimeToUtc(utcTo.Value, offset) : null;
        }
      }

      if (utcFrom.HasValue)
      {
        // These filters stay lazy until the ToArray when ExpirationDates is built.
        exps.expirations = exps.expirations.Where(dt => utcFrom.Value <= dt);
      }
      if (utcTo.HasValue)
      {
        exps.expirations = exps.expirations.Where(dt => dt <= utcTo.Value);
      }

      ExpirationDates = new ExpirationDatesData(exps.expirations.ToArray(), expirations, exps.isIntraday, offset);

      return symbolData;

      // Returns null when there is no leaf symbol or when the exchange time-zone lookup or cast
      // throws.
      static async Task<TimeZoneInfo?> GetPublisherTimeZone(MarketConnection connection, ISelectedCurveSeriesSymbol? selectedSymbol)
      {
        var symbol = selectedSymbol?.Leaf;

        if (symbol is null)
        {
          return null;
        }

        var tzOffsets = connection.AsFacet<TimeZonesFacet>();

        try
        {
          var timeZone = await tzOffsets.GetExchangeTimeZone(symbol.Symbol);

          return ((ExchangeTimeZone)timeZone).ExchangeTimeZone;
        }
        catch (Exception)
        {
        }

        return null;
      }
    }
  }
}
#nullable disable
