/*
 * Fetches forward-curve series for a set of selected symbols, one series per curve date, and
 * shares identical server requests through a static cache. A CurveSeriesSymbolFetcher is set up in
 * a fixed order: ResolveSymbolAsync, then ResolveFieldAsync, then its SeriesFetchers are assigned,
 * and then each CurveDateSeriesFetcher runs LoadDataAsync. LoadDataAsync builds a symbol
 * expression (conversion formula, then an optional rescale) and passes it to
 * GetForwardCurveCache.GetAsync. That method hands callers with an equal Key the same task.
 * ToSymbolData then turns the collected rows into CurveSeriesSymbolData, reading each value with a
 * reader picked from the field's value type.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using static Ellevo.Data.TorriRix.SymbolDataExtender;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui;

internal partial class CurveSeriesFetcher
  : ICombinedFetcher<IEnumerable<CurveSeriesSymbolData>>
{
  /// <summary>
  /// Loads one curve date of one symbol. Status starts as given by the constructor, and
  /// LoadDataAsync moves it from Working to Success or Error.
  /// </summary>
  private sealed class CurveDateSeriesFetcher : WithSynchronizationStatus, INotifyPropertyChanged
  {
    /// <summary>
    /// Starts in Working so LoadDataAsync will run. Start builds Error instances with the other
    /// constructor, and for those LoadDataAsync does nothing.
    /// </summary>
    public CurveDateSeriesFetcher() : this(SynchronizationStatus.Working, null) { }

    public ICurveDate CurveDate { get; init; } = null!;

    public CurveVersionLabel CurveVersion { get; init; }

    /// <summary>
    /// Start sets this only for the first symbol's date fetchers when dates are not displayed.
    /// Start then reads column 0 of that fetcher's rows as price-symbol labels.
    /// </summary>
    public bool IncludePriceSymbol { get; init; } = false;

    public SynchronizationStatus Status { get; private set; }

    public string? ErrorMessage { get; private set; } = null;
    public CurveDateSeriesFetcher(SynchronizationStatus status, string? errorMessage)
    {
      Status = status;
      ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Empty until a load succeeds, and set back to empty on any load error so readers never see
    /// stale rows.
    /// </summary>
    public IEnumerable<FieldValues> Data { get; private set; } = EmptyEnumerable<FieldValues>.Instance;

    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task LoadDataAsync(
        IAsyncServerConnection connection,
        VeldeliaSymbolFrequency? frequency,
        ISelectedCurveSeriesSymbol symbol,
        DateTime? from,
        DateTime? to,
        TimeZoneDisplay timeZone,
        FieldSpec? keySpec,
        FieldSpec? field,
        Conversions conversions
        )
    {
      // Any status other than Working returns at once. Error fetchers skip the request, and a
      // fetcher that already succeeded does not fetch again.
      if (Status != SynchronizationStatus.Working)
        return;

      if (!keySpec.HasValue)
      {
        Status = SynchronizationStatus.Error;
        ErrorMessage = "Missing key field.";
        return;
      }

      if (!field.HasValue)
      {
        Status = SynchronizationStatus.Error;
        ErrorMessage = "Unknown field.";
        return;
      }

      var symbolExpression = symbol.Leaf.Symbol;
      // Conversions are applied first, so a rescale formula below wraps the converted expression
      // rather than the raw symbol.
      symbolExpression = GetSymbolWithConversionFormula(symbolExpression, conversions);

      // A rescale is added only when a display frequency is set and the symbol has a rescale
      // aggregation or interpolation.
      if (frequency is not null)
      {
        if ((symbol.RescaleAggregation.HasValue) || (symbol.RescaleInterpolation.HasValue))
        {
          // The symbol's native frequency is preferred. Otherwise the frequency is looked up per
          // curve date, and a failed lookup or formula error is recorded as this date's Error
          // instead of propagating.
          if (symbol.NativeFrequency is not null)
          {
            symbolExpression = MakeRescaleFormula(symbol, symbolExpression, frequency, symbol.NativeFrequency);
          }
          else
          {
            try
            {
              symbolExpression = MakeRescaleFormula(symbol, symbolExpression, frequency, symbol.CurveDateFrequencies[CurveDate]);
            }
            catch (Exception ex)
            {
              Status = SynchronizationStatus.Error;
              ErrorMessage = ex.Message ?? "Unable to resolve the curve date frequency.";
              Data = EmptyEnumerable<FieldValues>.Instance;
              return;
            }
          }
        }
      }

      try
      {
        // Equal requests from several date fetchers share one server call through the cache. A
        // missing value type is sent as 0.
        var data = await GetForwardCurveCache.GetAsync(
          connection,
          symbol.Leaf, symbolExpression,
          CurveDate,
          CurveVersion,
          from, to,
          (int)(symbol.SelectedValueType ?? 0),
          timeZone,
          keySpec.Value, field.Value).ConfigureAwait(true);

        Data = data;
        Status = SynchronizationStatus.Success;
      }
      catch (Exception ex)
      {
        // Server failures are stored as this date's error, so the other dates of the same symbol
        // still load.
        var msg = ex.Message ?? "Unable to load data from the server.";
        Status = SynchronizationStatus.Error;
        ErrorMessage = msg;
        Data = EmptyEnumerable<FieldValues>.Instance;
      }

      return;
    }
  }

  /// <summary>
  /// Holds one symbol's resolution state: its status, key field, resolved field and conversions,
  /// plus one date fetcher per curve date.
  /// </summary>
  private sealed class CurveSeriesSymbolFetcher : WithSynchronizationStatus, INotifyPropertyChanged
  {
    public CurveSeriesSymbolFetcher(ISelectedCurveSeriesSymbol symbol)
    {
      Symbol = symbol;
      // Conversions are captured once, at construction, from the curve query context.
      Conversions = symbol.AsSymbolData(in QueryContexts.Curve).Conversions;
    }

    public ISelectedCurveSeriesSymbol Symbol { get; }

    public FieldSpec? KeySpec { get; set; }

    public FieldSpec? ResolvedField { get; set; } = default;

    public CurveDateSeriesFetcher[] SeriesFetchers { get; set; } = [];

    public SynchronizationStatus Status { get; set; }

    public string? ErrorMessage { get; set; }

    public Conversions Conversions { get; }

    public TimeZoneInfo? PublisherTimeZone { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task ResolveSymbolAsync()
    {
      try
      {
        // A symbol that is not a SelectedSymbolBase makes the cast throw, and the catch turns that
        // into an Error status.
        await ((SelectedSymbolBase)Symbol).GetAggregatedStatus().WaitAsync();

        Status = SynchronizationStatus.Success;
      }
      catch (Exception ex)
      {
        var msg = ex.Message ?? "Failed to resolve symbol.";
        Status = SynchronizationStatus.Error;
        ErrorMessage = msg;
      }
    }

    /// <summary>
    /// This overwrites the status left by ResolveSymbolAsync. The outcome here decides whether
    /// Start gives the symbol loading or error date fetchers.
    /// </summary>
    public async Task ResolveFieldAsync()
    {
      try
      {
        Status = SynchronizationStatus.Working;

        if (string.IsNullOrEmpty(Symbol.SelectedFieldName))
        {
          ExceptionHelpers.Throw("Missing field.");
        }

        var fieldsCollection = await StormCustomFields.GetFieldsBySymbol(Symbol.Leaf.Symbol, AggregationType.Curve).ConfigureAwait(true);

        // The historic key field is used when the symbol's fields have one; otherwise the display
        // date spec is used.
        KeySpec = fieldsCollection.TryGetHistoricKeyField() ?? DefaultFieldSet.DisplayDateSpec;

        ResolvedField = fieldsCollection.FindField(Symbol.SelectedFieldName);

        // Success is set only when the field was found. A Success status therefore guarantees that
        // ResolvedField has a value.
        if (ResolvedField is null)
        {
          var msg = $"Unknown field '{Symbol.SelectedFieldName}'";
          Status = SynchronizationStatus.Error;
          ErrorMessage = msg;
          return;
        }
        else
        {
          Status = SynchronizationStatus.Success;
          ErrorMessage = null;
        }
      }
      catch (Exception ex)
      {
        var msg = ex.Message ?? $"Unable to resolve field '{Symbol.SelectedFieldName}'";
        Status = SynchronizationStatus.Error;
        ErrorMessage = msg;
      }

      return;
    }

    public CurveSeriesSymbolData ToSymbolData()
    {
      FieldValuesReader fieldReader;
      FieldValueType valueType;
      // The null reader is never called. Date fetchers reach Success only for symbols whose field
      // resolved, and ToCurveDateSeries reads values only for successful fetchers.
      if (ResolvedField.HasValue is false)
      {
        fieldReader = null!;
        valueType = default;
      }
      else
      {
        fieldReader = GetValuesReader(ResolvedField.Value);
        valueType = ResolvedField.Value.ValueType;
      }

      // The array of series is built here, but each series' records stay lazy projections over the
      // fetcher's rows.
      var series = SeriesFetchers
        .Select(sf => ToCurveDateSeries(sf, fieldReader, valueType))
        .ToArray();

      return new CurveSeriesSymbolData(
          Symbol, ResolvedField, series,
          Status is SynchronizationStatus.Success ? GetResponseStatus.Success : GetResponseStatus.Error,
          ErrorMessage);
    }

    private CurveDateSeries ToCurveDateSeries(
        CurveDateSeriesFetcher fetcher, FieldValuesReader fieldReader,
        FieldValueType valueType)
    {
      IEnumerable<DataRecord> data;
      IEnumerable<string> priceSymbols;
      string? error;
      GetResponseStatus status;

      if (fetcher.Status != SynchronizationStatus.Success)
      {
        error = fetcher.ErrorMessage;
        data = EmptyEnumerable<DataRecord>.Instance;
        priceSymbols = EmptyEnumerable<string>.Instance;
        status = GetResponseStatus.Error;
      }
      else
      {
        // Every row is assumed to carry a time. Column 0 is read as a string for the price-symbol
        // list.
        data = fetcher.Data.Select(fv => new DataRecord(fv.Time!.Value, fieldReader(fv)));
        priceSymbols = fetcher.Data.Select(fv => fv.Get<string>(0)!);
        error = null;
        status = GetResponseStatus.Success;
      }

      return new CurveDateSeries(fetcher.CurveDate, fetcher.CurveVersion, data, valueType, priceSymbols, status, error);
    }

    /// <summary>
    /// Pulls one value out of a row, taking the row as a read-only reference.
    /// </summary>
    private delegate object? FieldValuesReader(in FieldValues fv);

    /// <summary>
    /// Numeric types read column 0 as a nullable value, and Float is read as double. String reads
    /// column 1. Any other type uses GetSlow at column 0 with the type mapped from the field.
    /// </summary>
    private static FieldValuesReader GetValuesReader(in FieldSpec field)
    {
      switch (field.ValueType)
      {
        case FieldValueType.Int16:
          return static (in FieldValues fv) => fv.Get<short?>(0);
        case FieldValueType.Int32:
          return static (in FieldValues fv) => fv.Get<int?>(0);
        case FieldValueType.UInt32:
          return static (in FieldValues fv) => fv.Get<uint?>(0);
        case FieldValueType.Float:
        case FieldValueType.Double:
          return static (in FieldValues fv) => fv.Get<double?>(0);
        case FieldValueType.Int64:
          return static (in FieldValues fv) => fv.Get<long?>(0);
        case FieldValueType.String:
          return static (in FieldValues fv) => fv.Get<string>(1);
        default:
          {
            var index = 0;
            var type = FidField.GetFieldValueTypeMapping(field.ValueType);
            return (in FieldValues fv) => fv.GetSlow(index, type);
          }
      }
    }
  }



  internal static partial class GetForwardCurveCache
  {
    /// <summary>
    /// Maps each distinct request to its task. A later equal request, even after the first has
    /// finished, awaits the stored task instead of calling the server.
    /// </summary>
    private static readonly Dictionary<Key, Task<IEnumerable<FieldValues>>> __cache = [];

    /// <summary>
    /// A single-slot semaphore that guards only the lookup and insert in the dictionary, not the
    /// server wait.
    /// </summary>
    private static readonly SemaphoreSlim __semaphore = new SemaphoreSlim(1);

    private sealed partial class Key : IEquatable<Key>
    {
      public Key(
        string symbol, string? curveDate, CurveVersionLabel curveVersion, DateTime? from, DateTime? to, int valueType,
        scoped in FieldSpec keyField, scoped in FieldSpec field)
      {
        Symbol = symbol;
        CurveDate = curveDate;
        CurveVersion = curveVersion;
        From = from;
        To = to;
        ValueType = valueType;
        KeyField = keyField;
        Field = field;
      }

      public string Symbol { get; }

      public string? CurveDate { get; }

      public CurveVersionLabel CurveVersion { get; }

      public DateTime? From { get; }

      public DateTime? To { get; }

      public int ValueType { get; }

      public FieldSpec Field { get; }

      public FieldSpec KeyField { get; }

      public override bool Equals(object? obj) => obj is Key key && Equals(key);
      /// <summary>
      /// All eight members must match. Symbol is the full built expression, and CurveDate is the
      /// server string form, so curve dates that format alike share an entry.
      /// </summary>
      public bool Equals(Key? other) => other is not null && Symbol == other.Symbol && CurveDate == other.CurveDate
                                        && Equals(CurveVersion, other.CurveVersion) && From == other.From && To == other.To
                                        && ValueType == other.ValueType && Field.Equals(other.Field) && KeyField.Equals(other.KeyField);
      /// <summary>
      /// Uses the same members as Equals. The null-tolerant hash is used for the nullable members.
      /// </summary>
      public override int GetHashCode() => HashCodeUtils.Combine(Symbol.GetHashCode(), CurveDate.GetHashCodeSafe(),
                                                                 CurveVersion.GetHashCode(),
                                                                 From.GetHashCodeSafe(), To.GetHashCodeSafe(),
                                                                 ValueType, Field.GetHashCode(),
                                                                 KeyField.GetHashCode());
    }
    
    public static async Task<IEnumerable<FieldValues>> GetAsync(
      IAsyncServerConnection connection, MarketSymbol leaf, string symbol,
      ICurveDate curveDate, CurveVersionLabel curveVersion,
      DateTime? from, DateTime? to, int valueType, TimeZoneDisplay timeZone, FieldSpec keyField, FieldSpec field)
    {
      // The time zone reaches the key only through this date string.
      var dateString = CurveDateUtils.ToServerParam(leaf.Symbol, curveDate, timeZone);

      var key = new Key(symbol, dateString, curveVersion, from, to, valueType, keyField, field);

      await __semaphore.WaitAsync();

      if (__cache.TryGetValue(key, out var foo) is false)
      {
        // The task is stored before it is awaited. A concurrent caller with an equal key finds it
        // and joins the same request.
        foo = GetForwardCurveAsync(connection, key);
        __cache.Add(key, foo);
      }

      __semaphore.Release();

      // Awaited outside the lock. A failed request rethrows to every caller that shares the key.
      return await foo;
    }

    private static async Task<IEnumerable<FieldValues>> GetForwardCurveAsync(IAsyncServerConnection connection, Key key)
    {
      return await connection.GetForwardCurveAsync(key.Symbol, key.CurveDate, key.CurveVersion, key.From, key.To, null,
                                                   key.ValueType, key.KeyField,
                                                   key.Field);
    }
  }
}
