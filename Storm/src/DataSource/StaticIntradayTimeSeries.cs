/*
 * Loads one fixed date range of intraday bars for a single symbol and exposes them as an iterable
 * time series with field metadata and a synchronization status. The constructor widens the
 * requested dates into a query condition, then starts an asynchronous field-set load. When that
 * load succeeds, bar storage is created, FieldsChanged is raised and a server query is built; its
 * response handler merges rows into that storage and notifies listeners. The iterators read the
 * shared _bars and _fieldsHelper and return an empty iterator until both exist. Dispose runs once,
 * releases the pending request and drops every event subscriber, after which iteration throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.DataSource
{
	public sealed class StaticIntradayTimeSeries : TimeSeries, WithFields, IDisposable, Iterable<FieldReader>,
		IEnumerable<FieldReader>, IEnumerable, WithSynchronizationStatus, INotifyPropertyChanged, WithFieldSetId
	{
		/// <summary>
		/// The from/to pair is turned into a widened whole-day condition by GetDateRangeCondition
		/// before the private constructor runs.
		/// </summary>
		public StaticIntradayTimeSeries(ConnectionSet connectionSet, SymbolData symbolData,
			FieldSet fieldSet, IEnumerable<string> selectedFields, DateTime from, DateTime to,
			int intradayCompression, int? fillGaps = null)
			: this(connectionSet, symbolData, fieldSet, selectedFields,
				GetDateRangeCondition(from, to), intradayCompression, fillGaps)
		{
		}

		private StaticIntradayTimeSeries(ConnectionSet connectionSet, SymbolData symbolData, FieldSet fieldSet,
			IEnumerable<string> selectedFields, QueryDatesCondition datesCondition, int intradayCompression, int? fillGaps)
		{
			// This is a direct cast, so a ConnectionSet that is not an AsyncServerConnection
			// throws InvalidCastException here.
			_connection = (AsyncServerConnection)connectionSet;
			_symbolData = symbolData;
			_fieldSetId = ((WithFieldSetId)fieldSet).Id;
			_datesCondition = datesCondition;
			_compression = intradayCompression;
			_fillGaps = fillGaps;
			TraceExt.TraceInfo(__traceCategory, $"Creating static intraday time series. {_symbolData}");
			// TimeLine exists before any fields or bars are loaded, so callers can hold it while
			// data is still pending.
			TimeLine = new ViewTimeLine(this, Aggregation.Intraday(_compression));
			// Initialize is async void, so the constructor returns before the fields helper is
			// available; until then Status keeps its default value and the iterators return empty.
			Initialize(connectionSet, fieldSet, selectedFields);
		}

		private async void Initialize(ConnectionSet connectionSet, FieldSet fieldSet, IEnumerable<string> selectedFields)
		{
			try
			{
				// The same connection set is also cast to GvIpcMarketConnection, so it must
				// satisfy both casts.
				var fieldsHelper = await StormCustomFields.GetDynamicFieldsHelper(
					(GvIpcMarketConnection)connectionSet, fieldSet, AggregationType.Intraday, selectedFields);
				UpdateStateFromFieldsHelper(fieldsHelper);
			}
			catch (SynchronizationStatusErrorException e)
			{
				// Only SynchronizationStatusErrorException is turned into an Error status here;
				// the query is never built on this path.
				Status = SynchronizationStatus.Error;
				ErrorMessage = e.Message;
				PropertyChanged?.RaiseAllPropertiesChanged(this);
			}
		}

		private void UpdateStateFromFieldsHelper(DynamicFieldsHelper fieldsHelper)
		{
			// A null helper throws instead of leaving the series half set up.
			_fieldsHelper = fieldsHelper ?? throw new ArgumentNullException(nameof(fieldsHelper));
			if (_fieldsHelper.Status == SynchronizationStatus.Initialized)
			{
				// Storage is created before the query so the response handler has existing bars to
				// concatenate onto.
				_bars = _fieldsHelper.CreateStorage();
				FieldsChanged?.Invoke(this);

				_request = MakeQuery(_connection, _symbolData, _fieldsHelper,
					_datesCondition, _compression, _fillGaps);
				_request.ResponseReceived += OnResponseReceived;
			}
			else
			{
				Status = SynchronizationStatus.Error;
				// If the helper gives no message, a fallback naming the field set id is used.
				ErrorMessage = _fieldsHelper.ErrorMessage ?? $"Error loading field set for {_fieldsHelper.FieldSetId}.";
				PropertyChanged?.RaiseAllPropertiesChanged(this);
			}
		}

		public SynchronizationStatus Status { get; private set; }

		public string ErrorMessage { get; private set; }

		public bool IsInitialized { get; private set; }

		public TimeLine TimeLine { get; }

		/// <summary>
		/// Before the helper arrives this yields a shared empty sequence rather than null.
		/// </summary>
		public IEnumerable<Field> AvailableFields => _fieldsHelper?.GetAvailableFields() ?? QuadeRex.Collections.EmptyEnumerable<Field>.Instance;

		public Field DefaultField => _fieldsHelper?.DefaultField;

		FieldSetId WithFieldSetId.Id => _fieldSetId;

		public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

		public event EventHandler<TimeSeriesChangedEventArgs> Changed;

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

		/// <summary> Creates a <see cref="Iterator{TElement}"/> over the values within this series, starting from the specified date/time </summary>
		/// <param name="dt">The date/time at which to begin the iterator</param>
		/// <returns> An iterator positioned at the beginning </returns>
		public Iterator<FieldReader> From(DateTime dt)
		{
			// CompareExchange with 0 and 0 never changes the value; it is used here as an atomic
			// read of the dispose flag.
			if (Interlocked.CompareExchange(ref _disposeState, 0, 0) == 1)
			{
				throw new ObjectDisposedException(nameof(StaticIntradayTimeSeries));
			}

			if (_fieldsHelper == null || _bars == null)
			{
				return EmptyIterator<FieldReader>.Instance;
			}

			// A result of zero or more is used as is. A result below -1 is complemented and
			// reduced by one, so -4 becomes 3 and then 2. A result of -1 is kept, which is the
			// same start index that GetIterator uses.
			var idx = _bars.BinarySearch(dt);
			if (idx < -1)
			{
				idx = ~idx - 1;
			}
			return new CustomFieldsIterator(_bars, null,
				_fieldsHelper.Fields, idx, _fieldsHelper.MidPointSimulator);
		}

		/// <summary> Gets an <see cref="Iterator{TElement}"/> over the values within this series </summary>
		/// <returns> An iterator positioned at the beginning </returns>
		public Iterator<FieldReader> GetIterator()
		{
			if (Interlocked.CompareExchange(ref _disposeState, 0, 0) == 1)
			{
				throw new ObjectDisposedException(nameof(StaticIntradayTimeSeries));
			}

			if (_fieldsHelper == null || _bars == null)
			{
				return EmptyIterator<FieldReader>.Instance;
			}

			// Starting at index -1 means the first advance of the iterator lands on the first bar.
			return new CustomFieldsIterator(_bars, null, _fieldsHelper.Fields, -1, _fieldsHelper.MidPointSimulator);
		}

		public IEnumerator<FieldReader> GetEnumerator()
		{
			return GetIterator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetIterator();
		}

		private static IAsyncQueryResult<FieldValues> MakeQuery(AsyncServerConnection connection, SymbolData symbolData,
			DynamicFieldsHelper fieldsHelper, QueryDatesCondition queryDatesCondition,
			int compression, int? fillGaps)
		{
			var fields = fieldsHelper.QueryFields;
			var fieldSpecs = fieldsHelper.Fields.Specs;
			// If the helper supplies no historic key field, the trade date-time UTC field keys the
			// rows.
			var keyField = fieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid;

			IAsyncQuery<KnownFields> query;
			// Symbols with a calendar go through a script query string; all others use the typed
			// intraday query.
			if (!string.IsNullOrEmpty(symbolData.Calendar))
			{
				var symbolConditions = ScriptRequestHelper.MakeConditionsList(symbolData, compression, queryDatesCondition,
					ScriptRequestHelper.QueryVersionConditionString(3)
				);
				// The key field is combined with the keys of the field specs, so the script
				// returns the key alongside every requested value.
				var valueFields = QuadeRex.Collections.EnumerableExtensions.Merge(keyField, fieldSpecs.Select(field => field.Key));
				var genuineQueryString = ScriptRequestHelper.MakeCalendarQueryString(ScriptRequestHelper.GetIntradayRequest,
					valueFields, symbolConditions, symbolData.Calendar);

				query = QueryGenerators.MarketScriptQuery(connection).Async.Where(genuineQueryString)
					.OverrideSendFields(""); //if there is a calendar - no sendfields supported in intraday for now
			}
			else
			{
				var querySymbol = symbolData.GetSymbolWithConversionFormula();
				query = QueryGenerators.GetIntraday(connection).Async
					.Where(row => row.PriceSymbol == querySymbol && row.IntradayBarInterval == compression)
					.WhereDatesCondition(queryDatesCondition)
					.WhereIsoParams(symbolData.IsoParams)
					.WhereRollover(symbolData.Rollover);

				// The fill-gaps condition is added only when a value was supplied; otherwise the
				// query has no such condition.
				if (fillGaps != null)
				{
					query = query.Where(row => row.FillGapsInt == fillGaps.Value);
				}

				query = query.WhereQueryVersion(3);
			}

			// Both branches select the same query fields, keyed by keyField.
			return query.Select(fields, keyField, null);
		}

		private void OnResponseReceived(IAsyncQueryResult<FieldValues> result)
		{
			// _request is also null after an earlier response has been handled, because the
			// finally block below disposes it.
			if (_request == null)
			{
				return; // disposed
			}

			try
			{
				Status = _request.DownloadStatus.ToSynchronizationStatus();
				ErrorMessage = _request.ErrorDescription?.ToString();
				TraceExt.TraceInfo(__traceCategory, $"Server response {Status} for intraday time series: {_symbolData}");

				if (Status == SynchronizationStatus.Initialized)
				{
					// Rows without a time are dropped before they are merged.
					var rows = result.Where(bar => bar.Time != null);
					// The new rows are concatenated with the current storage and replace _bars;
					// iterators created earlier keep the storage they were given.
					_bars = CustomFieldsStorage.Concat(rows, _bars, null);
				}
				else
				{
					Trace.TraceError("{0}: {1}", __traceCategory, ErrorMessage ?? "Unknown error.");
				}
			}
			finally
			{
				// The request is released even if reading its status throws, which also makes the
				// null check above ignore any later callback.
				DisposableHelpers.DisposeAndNull(ref _request);
			}

			// Listeners are notified on both success and error; Initialized and Changed fire only
			// on success.
			NotifyListeners();
		}

		private void NotifyListeners()
		{
			PropertyChanged?.RaiseAllPropertiesChanged(this);

			if (Status == SynchronizationStatus.Initialized)
			{
				// Initialized fires only on the first successful response; Changed fires on every
				// successful one.
				if (!IsInitialized)
				{
					IsInitialized = true;
					Initialized?.Invoke(this);
				}

				Changed?.Invoke(this);
			}
		}

		public void Dispose()
		{
			// Only the call that moves the flag from 0 to 1 runs the cleanup; repeated calls do
			// nothing.
			if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
			{
				Trace.TraceInformation("{0}: {1}", __traceCategory, $"Disposing time series for {_symbolData}");

				DisposableHelpers.DisposeAndNull(ref _request);
				IsInitialized = false;
				// Clearing the events drops all subscribers, so no notification reaches them after
				// disposal.
				FieldsChanged = null;
				Initialized = null;
				Changed = null;
				PropertyChanged = null;
			}
		}

		/// <summary> Returns a <see cref="QueryDatesCondition"/> for the specified date range. </summary>
		private static QueryDatesCondition GetDateRangeCondition(DateTime from, DateTime to)
		{
			// A from value later than today is pulled back to today.
			from = DateTimeHelpers.Min(from, DateTime.Today); // future 'from' is not allowed
			// A range from day D to day E becomes day D-2 at 00:00:00 through day E+2 at 23:59:59.
			var fromDate = new Date(from.AddDays(-2)); //add some days to accommodate corner cases due to timezones, or when time is > midnight
			var toDate = new Date(to.AddDays(+2));
			var fromTime = new TimeOfDay(0, 0, 0, 0); //midnight
			var toTime = new TimeOfDay(23, 59, 59, 0);

			return new QueryDatesCondition(fromDate, fromTime, toDate, toTime);
		}

		private readonly AsyncServerConnection _connection;
		private readonly SymbolData _symbolData;
		private readonly FieldSetId _fieldSetId;
		private readonly QueryDatesCondition _datesCondition;
		private readonly int _compression;
		private readonly int? _fillGaps;

		private DynamicFieldsHelper _fieldsHelper;
		/// <summary>
		/// This is set while a query is pending and reset to null once a response is handled or the
		/// series is disposed.
		/// </summary>
		private IAsyncQueryResult<FieldValues> _request;
		private CustomFieldsStorage _bars;
		/// <summary>
		/// 0 while live, 1 once disposed; it is only changed through Interlocked.
		/// </summary>
		private int _disposeState;

		private const string __traceCategory = "StaticIntradayTimeSeries";
		private const PriceCode __precision = (PriceCode)17;
	}
}
