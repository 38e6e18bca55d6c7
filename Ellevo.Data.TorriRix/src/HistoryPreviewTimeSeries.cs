/*
 * Presents the daily history of one field for one symbol as a time series. The constructor waits
 * until the field set is no longer synchronizing. It then picks the default active per-tick
 * time-and-sales field and issues a daily query filtered by symbol and day count. When the query
 * completes, the record dates go into _times, the pivoted values into _data and the dates into the
 * weekday time line. Status, ErrorMessage and the events report progress. From and GetIterator
 * dereference _times and _data, which are set only once the query has completed, and the iterators
 * they return index those shared arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
  internal class HistoryPreviewTimeSeries : TimeSeries
  {
    private readonly FieldSet _fieldSet;
    private readonly AsyncServerConnection _connection;
    private readonly string _symbol;
    /// <summary>
    /// Always positive; used both as the query filter and as the cap on how many records are kept.
    /// </summary>
    private readonly int _daysBack;
    /// <summary>
    /// Weekday-only daily time line; every loaded date is added to it after the query completes.
    /// </summary>
    private readonly DailyTimeLine _timeLine;

    private bool _disposed;
    private Field? _field;
    private FieldSpec _spec;
    private DateTime[]? _times;
    private FieldValue? _data;
    private AsyncQueryResult<FieldValues>? _query;

    public event EventHandler<TimeSeriesChangedEventArgs>? Initialized;
    public event EventHandler<TimeSeriesChangedEventArgs>? Changed;
    public event EventHandler<FieldsChangedEventArgs>? FieldsChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public TimeLine TimeLine => _timeLine;
    public IEnumerable<Field> AvailableFields => _field?.AsEnumerable() ?? EmptyEnumerable<Field>.Instance;
    public Field? DefaultField => _field;
    public bool IsInitialized { get; private set; }
    public SynchronizationStatus Status { get; private set; }
    public string? ErrorMessage { get; private set; }

    public HistoryPreviewTimeSeries(string symbol, FieldSet fieldSet, AsyncServerConnection connection, int daysBack)
    {
      _symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
      _fieldSet = fieldSet ?? throw new ArgumentNullException(nameof(fieldSet));
      _connection = connection ?? throw new ArgumentNullException(nameof(connection));
      // Zero or negative values are rejected, so the query filter and the later Take always get a
      // positive count.
      if (daysBack > 0) _daysBack = daysBack;
      else throw new ArgumentOutOfRangeException(nameof(daysBack));

      // Starts as Synchronizing; only SetError or a completed query response change it.
      Status = SynchronizationStatus.Synchronizing;
      _timeLine = new(DaysOfWeek.Weekdays);

      // A field set that is already synchronized or in error is handled at once; otherwise the
      // series waits for its Status change.
      if (_fieldSet.Status == SynchronizationStatus.Synchronizing)
      {
        _fieldSet.PropertyChanged += OnFieldSetPropertyChanged;
      }
      else
      {
        OnFieldSetLoaded();
      }
    }

    private void OnFieldSetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
      // Only Status changes are acted on, and only once the field set has reached a stable or
      // error state.
      if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e) && _fieldSet.IsStableOrError())
      {
        OnFieldSetLoaded();
      }
    }

    private void OnFieldSetLoaded()
    {
      if (_fieldSet.Status == SynchronizationStatus.Synchronized)
      {
        // The out value describes the field set's time field; when it is null, the trade date-time
        // UTC field is used instead.
        var fields = _fieldSet.GetFieldsFor(FieldQueryTypeSupport.PerTickTimeAndSales, out FieldSpec? timeFielldSpec);
        var fieldSpec = FieldSetHelper.GetDefaultFieldSpecFor(fields, FieldQueryTypeSupport.PerTickTimeAndSales, FieldPrimaryStatus.Active);

        if (fieldSpec.HasValue)
        {
          _spec = fieldSpec.Value;
          _field = FidField.From(fieldSpec.Value);

          var queryFields = FieldSetHelper.GetQueryFields(fieldSpec.Value.AsEnumerable());
          string timeField = timeFielldSpec?.Key ?? AsyncQueryHelpers.TradeDateTimeUtcFid;

          // Selects only the chosen field plus the time field, filtered to this symbol and day
          // count.
          _query = QueryGenerators.GetDaily(_connection).Async.Where(row => row.PriceSymbol == _symbol && row.DaysBack == _daysBack).Select(queryFields, timeField);

          // The query may already be finished when returned, so a failed or completed result is
          // handled inline; otherwise the handler is subscribed.
          if (_query.DownloadStatus == DownloadStatus.Failed)
          {
            SetError(_query.ErrorDescription?.ToString() ?? $"Unable to load fields for '{_symbol}'");
          }
          else if (_query.DownloadStatus == DownloadStatus.Completed)
          {
            OnQueryResponseReceived(_query);
          }
          else
          {
            _query.ResponseReceived += OnQueryResponseReceived;
          }

          // Reached in all three download-status branches, so IsInitialized means the field has
          // been chosen, not that data has arrived.
          IsInitialized = true;
          Initialized?.Invoke(this);
          FieldsChanged?.Invoke(this);
        }
        else
        {
          SetError("Unable to load the preview data.");
        }
      }
      else
      {
        SetError(_fieldSet.ErrorMessage);
      }
    }

    /// <summary>
    /// Raises two PropertyChanged notifications, Status first and then ErrorMessage.
    /// </summary>
    private void SetError(string? errorMessage)
    {
      Status = SynchronizationStatus.Error;
      ErrorMessage = errorMessage;
      PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
      PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
    }

    /// <summary>
    /// Reads _query rather than the argument. While the download is neither completed nor failed it
    /// returns early, leaving the handler subscribed for the next response.
    /// </summary>
    private void OnQueryResponseReceived(IAsyncQueryResult<FieldValues> query)
    {
      if (_query.DownloadStatus == DownloadStatus.Completed)
      {
        // Records without a time are dropped, and at most _daysBack are kept in query order.
        // Example: 7 records, the second without a time, with _daysBack 5 keeps records 1, 3, 4, 5
        // and 6.
        var reorderedData = _query.Where(rec => rec.Time.HasValue).Take(_daysBack).ToArray();
        // Only the date part is stored. Array.BinarySearch in From needs this array sorted
        // ascending.
        _times = reorderedData.Select(rec => rec.Time!.Value.Date).ToArray();
        // Maps the field's generic type to the FieldType that Pivot expects; any other field type
        // throws.
        var fieldType = _field switch {
          Field<short?> => FieldType.Int16,
          Field<int?> => FieldType.Int32,
          Field<uint?> => FieldType.UInt32,
          Field<long?> => FieldType.Int64,
          Field<double?> => FieldType.Real64,
          Field<FixedPoint?> => FieldType.FixedPoint,
          Field<string> => FieldType.String,
          Field<DateTime?> => FieldType.DateTime,
          _ => throw new NotImplementedException()
        };
   
        _data = FieldValues.Pivot(reorderedData, fieldType);

        foreach (var t in _times)
        {
          _timeLine.Include(t);
        }

        Status = SynchronizationStatus.Synchronized;
        PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
        Changed?.Invoke(this);
      }
      else if (_query.DownloadStatus == DownloadStatus.Failed)
      {
        SetError(_query?.ErrorDescription?.ToString());
      }
      else
      {
        return;
      }

      // Reached only after a completed or failed download; the handler is removed and the query
      // released.
      _query.ResponseReceived -= OnQueryResponseReceived;
      _query.Dispose();
      _query = null;
    }

    public void Dispose()
    {
      if (!_disposed)
      {
        // The field set passed to the constructor is disposed here as well, so this series owns
        // it.
        _fieldSet.Dispose();
        _query?.Dispose();
        _query = null;
        _disposed = true;
      }
    }

    public Iterator<FieldReader> From(DateTime dt)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(nameof(HistoryPreviewTimeSeries));
      }

      // A negative result is the complement of the index of the next larger date. Example: with
      // times [Mon 3, Tue 4, Wed 5] and dt Tue 4 at 12:00, the search returns ~2, so the position
      // becomes 2 (Wed 5). A dt after every date gives times.Length.
      int position = Array.BinarySearch(_times!, dt);

      if (position < 0)
      {
        position = ~position;
      }

      return new PreviewIterator(_field!, _times!, _data.GetValueOrDefault(), position);
    }

    public FieldSpec GetFieldSpec(Field field)
    {
      if (field is null)
      {
        throw new ArgumentNullException(nameof(field));
      }

      // Only the single selected field is known; any other field throws below.
      if (field.Equals(_field))
      {
        return _spec;
      }

      throw new ArgumentException($"Unknown field - {field}");
    }

    /// <summary>
    /// Starts at -1, the head before the first record, so the first MoveNext lands on index 0.
    /// </summary>
    public Iterator<FieldReader> GetIterator() => new PreviewIterator(_field!, _times!, _data.GetValueOrDefault(), -1);

    public IEnumerator<FieldReader> GetEnumerator() => GetIterator();

    IEnumerator IEnumerable.GetEnumerator() => GetIterator();

    public bool TryGetFieldInRole(string subscriptionGroup, FieldRole role, out Field? field)
    {
      // Role membership is decided entirely by the selected field's spec.
      if (_spec.IsInRole(subscriptionGroup, role))
      {
        field = _field;
        return true;
      }

      field = null;
      return false;
    }

    #region Nested  Types

    /// <summary>
    /// Acts as both iterator and reader: Current returns itself, so values are read at the current
    /// position. Copy shares the arrays but advances independently.
    /// </summary>
    private class PreviewIterator : Iterator<FieldReader>, FieldReader
    {
      private readonly DateTime[] _times;
      private readonly FieldValue _data;
      private readonly Field _field;

      private int _position;

      public PreviewIterator(Field field, DateTime[] times, FieldValue data, int position)
      {
        _data = data;
        _field = field ?? throw new ArgumentNullException(nameof(field));
        _times = times;
        _position = position;
        QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfOutOfRange(position, nameof(position), -1, _times.Length);
      }

      public bool IsOnHead => _position == -1;
      public FieldReader Current => this;

      object IEnumerator.Current => Current;

      public Iterator<FieldReader> Copy() => new PreviewIterator(_field, _times, _data, _position);

      public DateTime Time {
        get {
          // Valid only for indexes 0 to Length-1; on the head or past the end it throws.
          if (_position >= 0 && _position < _times.Length) 
          {
            return _times[_position];
          } 
          else 
          {
            throw new InvalidOperationException();
          }
        }
      }

      public void Dispose() { }

      public bool MoveNext()
      {
        // Stops at the last index and never advances to Length.
        if (_position < _times.Length - 1)
        {
          _position++;
          return true;
        }
        else
        {
          return false;
        }
      }

      public bool MovePrev()
      {
        // From 0 it moves back to the head (-1) and returns false. From the head it stays there.
        if (_position >= 0)
        {
          _position--;
        }

        return _position != -1;
      }

      public void Reset() => _position = -1;

      /// <summary>
      /// Checks the field, then converts the element at the current position with the generated
      /// typed reader.
      /// </summary>
      public T Get<T>(Field<T> field) => FieldValueReadHandlerGenerator<T>.GeneratedReader(ElementOf(field));

      public object GetSlow(Field field) => ElementOf(field).ToObject();

      private FieldValue ElementOf(Field field)
      {
        if (!_field.Equals(field)) throw new ArgumentException("Unknown field: " + field.Name);
        var hasMore = false;
        // The hasMore flag filled in by ElementAt is not used.
        return _data.ElementAt(_position, ref hasMore);
      }
    }

    #endregion
  }
}
