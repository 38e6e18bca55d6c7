namespace Storm.DataSource
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Threading;
  using Ellevo.Connectivity.IpcClient;
  using QuadeRex;
  using QuadeRex.Collections;
  using Ellevo.Data;
  using Ellevo.Data.TorriRix;

  /// <summary>
  /// Time series that represents a collection of bars for one symbol at a daily interval. This time series does
  /// not dynamically support real time updates and is intended for use to download a static history of data to disk
  /// </summary>
  public sealed class StaticDailyTimeSeries : TimeSeries, WithFields, IDisposable, WithFieldSetId
  {
    /// <summary>
    /// Connection used for the time series requests.
    /// </summary>
    private readonly AsyncServerConnection _connection;

    /// <summary>
    /// The symbol for which this time series is created.
    /// </summary>
    private readonly SymbolData _symbolData;

    /// <summary>
    /// How to fill in missing bars in the collection.
    /// </summary>
    private readonly MissingBarOptions _missingBarOptions;
    private readonly QueryDatesCondition _datesCondition;
    private readonly IDailyDataQueryProvider _queryProvider;
    private DynamicFieldsHelper _fieldsHelper;

    private IAsyncQueryResult<FieldValues> _request;
    private CustomFieldsStorage _bars;
    private int _disposeStatus;
    private int _valueFieldCount;
    private int _stringFieldCount;

    private const string __traceCategory = nameof(StaticDailyTimeSeries);

    private StaticDailyTimeSeries(
        ConnectionSet connectionSet,
        SymbolData symbolData,
        FieldSet fieldSet,
        IEnumerable<string> fields,
        MissingBarOptions missingBarOptions,
        QueryDatesCondition datesCondition,
        IDailyDataQueryProvider queryProvider = null)
    {

      _connection = (AsyncServerConnection)connectionSet;
      _symbolData = symbolData;
      _missingBarOptions = missingBarOptions;
      _datesCondition = datesCondition;
      _queryProvider = queryProvider ?? new SimpleDailyDataQueryProvider();

      Trace.TraceInformation(FormattableString.Invariant($"Creating static daily time series for {_symbolData}"));
      TimeLine = new Ellevo.Data.DailyTimeLine(
          QuadeRex.DaysOfWeek.Monday | QuadeRex.DaysOfWeek.Tuesday | QuadeRex.DaysOfWeek.Wednesday |
          QuadeRex.DaysOfWeek.Thursday | QuadeRex.DaysOfWeek.Friday);

      this.Initialize(connectionSet, fieldSet, fields);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StaticDailyTimeSeries"/> class.
    /// </summary>
    /// <param name="connectionSet">
    /// Connection that will be used for the time series requests.
    /// </param>
    /// <param name="symbolData">
    /// Object specifying the symbol.
    /// </param>
    /// <param name="fieldSet">
    /// Field set for the custom fields.
    /// </param>
    /// <param name="fields">
    /// Names of the custom fields to be returned by the query.
    /// </param>
    /// <param name="missingBarOptions">
    /// How to treat missing bars.
    /// </param>
    /// <param name="from">
    /// Start date.
    /// </param>
    /// <param name="to">
    /// End date.
    /// </param>
    /// <param name="queryProvider">
    /// Query provider that can be customized to modify queries at runtime.
    /// </param>
    /// <returns>
    /// A new static DailyTimeSeries
    /// </returns>
    public StaticDailyTimeSeries(
        ConnectionSet connectionSet,
        SymbolData symbolData,
        FieldSet fieldSet,
        IEnumerable<string> fields,
        MissingBarOptions missingBarOptions,
        Date from,
        Date to,
        IDailyDataQueryProvider queryProvider = null ) :
        this(connectionSet, symbolData, fieldSet, fields, missingBarOptions, GetDateRangeCondition(missingBarOptions, from, to), queryProvider)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StaticDailyTimeSeries"/> class.
    /// </summary>
    /// <param name="connectionSet">
    /// Connection that will be used for the time series requests.
    /// </param>
    /// <param name="symbolData">
    /// Object specifying the symbol.
    /// </param>
    /// <param name="fieldSet">
    /// Field set for the custom fields.
    /// </param>
    /// <param name="fields">
    /// Names of the custom fields to be returned by the query.
    /// </param>
    /// <param name="missingBarOptions">
    /// How to treat missing bars.
    /// </param>
    /// <param name="to">
    /// End date.
    /// </param>
    /// <param name="daysBack">
    /// How many days back the query should go from the end date.
    /// </param>
    /// <param name="queryProvider">
    /// Query provider that can be customized to modify queries at runtime.
    /// </param>
    /// <returns>
    /// A new static DailyTimeSeries
    /// </returns>
    public StaticDailyTimeSeries(
        ConnectionSet connectionSet,
        SymbolData symbolData,
        FieldSet fieldSet,
        IEnumerable<string> fields,
        MissingBarOptions missingBarOptions,
        Date to,
        int daysBack,
        IDailyDataQueryProvider queryProvider = null) :
        this(connectionSet, symbolData, fieldSet, fields, missingBarOptions, new QueryDatesCondition(to, daysBack), queryProvider)
    {
    }

    /// <summary>
    /// Gets the <see cref="FieldSet"/> ID the underlying <see cref="TimeSeries"/> is using.
    /// </summary>
    FieldSetId WithFieldSetId.Id { get { return _fieldsHelper?.FieldSetId; } }

    /// <summary>
    /// Gets the status of the time series sync with TorriRix.
    /// </summary>
    public SynchronizationStatus Status { get; private set; }

    /// <summary>
    /// Gets the error message when Status = <see cref="SynchronizationStatus.Error"/>, null otherwise.
    /// </summary>
    public string ErrorMessage { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the <see cref="TimeSeries"/> was initialized (implements <see cref="WithInitializedStatus"/>).
    /// </summary>
    public bool IsInitialized { get; private set; }

    public IEnumerable<Field> AvailableFields
    {
      get => _fieldsHelper?.GetAvailableFields() ?? EmptyEnumerable<Field>.Instance;
    }

    public Field DefaultField
    {
      get => _fieldsHelper?.DefaultField;
    }

    /// <summary>
    /// Gets the time line of the daily bars.
    /// </summary>
    public TimeLine TimeLine { get; }

    /// <summary>
    /// Subscribes to this event to receive notifications when <see cref="TimeSeries"/> status is changed to initialized (implements <see cref="WithInitializedStatus"/>).
    /// </summary>
    public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

    /// <summary>
    /// Subscribes to this event to receive notifications when <see cref="TimeSeries"/> updated (implements <see cref="WithUpdatedStatus"/>).
    /// </summary>
    public event EventHandler<TimeSeriesChangedEventArgs> Changed;

    /// <summary>
    /// (implements <see cref="INotifyPropertyChanged"/>).
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

    public void AddBarForDate(DateTime date) =>
        _bars.Add(new FieldValues(_valueFieldCount, _stringFieldCount, time: date));

    /// <summary>
    /// Returns iterator from specified instant.
    /// </summary>
    /// <param name="dt">The specified unambiguous UTC instant.</param>
    /// <returns>An iterator positioned on a bar at, or earlier than, specified instant.</returns>
    public Iterator<FieldReader> From(DateTime dt)
    {
      if (Interlocked.CompareExchange(ref _disposeStatus, 0, 0) == 1)
        throw new ObjectDisposedException(__traceCategory);

      if (_fieldsHelper == null || _bars == null)
        return EmptyIterator<FieldReader>.Instance;

      int start = _bars.BinarySearch(dt);

      if (start < -1)
        start = ~start - 1;

      return
          new CustomFieldsIterator(
              _bars,
              null,
              _fieldsHelper.Fields,
              start,
              _fieldsHelper.MidPointSimulator);
    }

    /// <summary>
    /// Creates a <see cref="FieldReader"/> iterator that points at the first element of a data source.
    /// </summary>
    /// <returns>Enumerator pointing at the first bar.</returns>
    public Iterator<FieldReader> GetIterator()
    {
      if (Interlocked.CompareExchange(ref _disposeStatus, 0, 0) == 1)
        throw new ObjectDisposedException(__traceCategory);

      if (_fieldsHelper == null || _bars == null)
        return EmptyIterator<FieldReader>.Instance;

      return new CustomFieldsIterator(
          _bars,
          null,
          _fieldsHelper.Fields,
          -1,
          _fieldsHelper.MidPointSimulator);
    }

    /// <inheritdoc/>
    public IEnumerator<FieldReader> GetEnumerator()
    {
      return GetIterator();
    }

    /// <summary>
    /// Creates a query.
    /// </summary>
    /// <param name="connection">Symbol data server connection.</param>
    /// <param name="symbolData">Query symbol data.</param>
    /// <param name="fieldsHelper">Custom fields set helper.</param>
    /// <param name="queryDatesCondition">Query date condition for calender queries.</param>
    /// <returns>A query.</returns>
    private static IAsyncQueryResult<FieldValues> MakeQuery(
        AsyncServerConnection connection,
        SymbolData symbolData,
        DynamicFieldsHelper fieldsHelper,
        QueryDatesCondition queryDatesCondition)
    {
      var queryFields = fieldsHelper.QueryFields;
      var fields = fieldsHelper.Fields.Specs;
      string keyField = fieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid;
      IAsyncQuery<KnownFields> query;

      if (!string.IsNullOrEmpty(symbolData.Calendar))
      {
        var conditions =
            ScriptRequestHelper.MakeConditionsList(
                symbolData,
                BarInterval.Day,
                queryDatesCondition,
                ScriptRequestHelper.QueryVersionConditionString(3));

        var customFieldSpecs = EnumerableExtensions.Merge(keyField, fields.Select(field => field.Key));
        string requestText =
            ScriptRequestHelper.MakeCalendarQueryString(ScriptRequestHelper.GetDailyRequest, customFieldSpecs, conditions, symbolData.Calendar);

        query =
            QueryGenerators
                .MarketScriptQuery(connection)
                .Async
                .Where(requestText)
                .OverrideSendFields(string.Empty);
      }
      else
      {
        string querySymbol = symbolData.GetSymbolWithConversionFormula();
        query =
            QueryGenerators
                .GetDaily(connection)
                .Async
                .Where(row => row.PriceSymbol == querySymbol && row.DailyBarInterval == BarInterval.Day)
                .WhereDatesCondition(queryDatesCondition)
                .WhereLeadLag(symbolData.LeadLag)
                .WhereIsoParams(symbolData.IsoParams)
                .WhereRollover(symbolData.Rollover)
                .WhereSettleForClose(symbolData.SettleForClose)
                .WhereQueryVersion(3); // Version 3 has guaranteed prices (14.2)
      }

      return
          query
              .Select(
                  queryFields,
                  keyField,
                  Normalize);
    }

    private async void Initialize(
        ConnectionSet connectionSet,
        FieldSet fieldSet,
        IEnumerable<string> selectedFields)
    {
      try
      {
        var fieldsHelper =
            await
                StormCustomFields.GetDynamicFieldsHelper(
                    (GvIpcMarketConnection)connectionSet,
                    fieldSet,
                    AggregationType.Native,
                    selectedFields);

        _stringFieldCount = 0;
        _valueFieldCount = 0;

        foreach (var dt in fieldsHelper.Fields ?? EmptyEnumerable<Field>.Instance)
        {
          if (dt is Field<string>)
            _stringFieldCount++;
          else
            _valueFieldCount++;
        }

        this.UpdateStateFromFieldsHelper(fieldsHelper);
      }
      catch (SynchronizationStatusErrorException exception)
      {
        Status = SynchronizationStatus.Error;
        ErrorMessage = exception.Message;

        var handler = this.PropertyChanged;
        if (handler == null)
          return;

        handler.RaiseAllPropertiesChanged(this);
      }
    }

    private void UpdateStateFromFieldsHelper(DynamicFieldsHelper fieldsHelper)
    {
      _fieldsHelper = fieldsHelper ?? throw new ArgumentNullException(nameof(fieldsHelper));

      if (_fieldsHelper.Status == SynchronizationStatus.Ready)
      {
        _bars = _fieldsHelper.CreateStorage();

        var fieldsChanged = this.FieldsChanged;
        if (fieldsChanged != null)
          TimeSeriesEventHelper.Invoke(fieldsChanged, this);

        var queryFields = fieldsHelper.QueryFields;
        var fields = fieldsHelper.Fields.Specs;
        string keyField = fieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid;

        _request = _queryProvider.Get(_connection, _symbolData, _datesCondition, keyField, queryFields, fields);

        if (_request.IsTerminalState())
        {
          OnResponseReceived(_request);
          return;
        }

        _request.ResponseReceived += OnResponseReceived;
        return;
      }

      Status = SynchronizationStatus.Error;
      ErrorMessage = _fieldsHelper.ErrorMessage ?? string.Format("Error loading field set for {0}.", _fieldsHelper.FieldSetId);

      var handler = this.PropertyChanged;
      if (handler == null)
        return;

      handler.RaiseAllPropertiesChanged(this);
    }

    private void OnResponseReceived(IAsyncQueryResult<FieldValues> result)
    {
      if (_request == null)
        return;

      try
      {
        Status = _request.DownloadStatus.ToSynchronizationStatus();
        ErrorMessage = _request.ErrorDescription?.ToString();

        if (Status == SynchronizationStatus.Ready)
        {
          // Filter out prices without trade time (14.2.0)
          var bars = _request.Where(bar => bar.Time.HasValue);
          _bars = CustomFieldsStorage.Concat(bars, _bars, null);
        }
      }
      finally
      {
        DisposableHelpers.DisposeAndNull(ref _request);
      }

      NotifyListeners();
    }

    private bool IsInterpolateMissingBars()
    {
      return
          this._missingBarOptions == MissingBarOptions.InterpolateExceptWeekendAndHolidays ||
          this._missingBarOptions == MissingBarOptions.InterpolateExceptHolidays ||
          this._missingBarOptions == MissingBarOptions.InterpolateExceptWeekends;
    }

    private bool ShouldFetchAdditionalData()
    {
      return
          this._missingBarOptions != MissingBarOptions.IgnoreExactTimes &&
          this._missingBarOptions != MissingBarOptions.NullMissingBars;
    }

    private void NotifyListeners()
    {
      var handler = this.PropertyChanged;
      if (handler != null)
        handler.RaiseAllPropertiesChanged(this);

      if (Status != SynchronizationStatus.Ready)
        return;

      if (!this.IsInitialized)
      {
        this.IsInitialized = true;
        var initialized = this.Initialized;
        if (initialized != null)
          TimeSeriesEventHelper.Invoke(initialized, this);
      }

      var changed = this.Changed;
      if (changed != null)
        TimeSeriesEventHelper.Invoke(changed, this);
    }

    public void Dispose()
    {
      if (Interlocked.CompareExchange(ref _disposeStatus, 1, 0) == 0)
      {
        DisposableHelpers.DisposeAndNull(ref _request);
        this.IsInitialized = false;
        this.FieldsChanged = null;
        this.Initialized = null;
        this.Changed = null;
        this.PropertyChanged = null;
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetIterator();
    }

    /// <summary>
    /// Returns query condition to select a range of dates.
    /// </summary>
    /// <param name="missingBarOptions">How to treat missing bars.</param>
    /// <param name="from">Start date.</param>
    /// <param name="to">End date.</param>
    /// <returns>The query dates condition.</returns>
    private static QueryDatesCondition GetDateRangeCondition(
        MissingBarOptions missingBarOptions,
        Date from,
        Date to)
    {
      from = (Date)DateTimeHelpers.Min(from, DateTime.Today);

      if (missingBarOptions == MissingBarOptions.IgnoreExactTimes ||
          missingBarOptions == MissingBarOptions.NullMissingBars)
      {
        return new QueryDatesCondition(from, to);
      }

      return
          new QueryDatesCondition(
              from.AddYears(-1),
              to.AddYears(1));

    }

    private static DateTime? Normalize(DateTime? dt)
      => dt.HasValue ? dt.Value.Date : default(DateTime?);
  }
}
