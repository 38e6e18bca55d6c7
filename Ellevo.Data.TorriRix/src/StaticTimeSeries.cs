/*
 * Loads one symbol's daily bars asynchronously and exposes them as an iterable time series kept in
 * trade-date order. Each constructor builds a cached query through MakeQuery and subscribes
 * OnResponseReceived to it. When the server answers, the dated bars replace _dailyBars, the
 * request is disposed, and NotifyListeners raises PropertyChanged, plus Initialized once and
 * Changed each time the status is Active. FetchAdditionalData can start one or two more queries,
 * and their bars are merged before the first or after the last stored bar, chosen by
 * MissingBarOptions. Readers walk _dailyBars through GetIterator or From, and From's binary search
 * needs that date order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
	
namespace Ellevo.Data.TorriRix
{
    
    public class StaticTimeSeries<BarType>: 
	TimeSeries,
        IDisposable,
        Iterable<FieldReader>, 
        WithSynchronizationStatus,
        INotifyPropertyChanged
	where BarType : IFutureDailyBar, new()
	{
        #region Private fields
        private const PriceCode _precision = PriceCode.CentBase;
        private readonly TimeLine _timeLine;
        private readonly AsyncServerConnection _connection;
        private readonly SymbolData _symbolData;
        private readonly MissingBarOptions _missingBarOptions;
        private IQueryResultWrapper<BarType> _request;
        private IQueryResultWrapper<BarType> _additionalRequest;
        private IQueryResultWrapper<BarType> _secondAdditionalRequest;
        private List<BarType> _dailyBars = new List<BarType>();
        private SynchronizationStatus _status;
        private string _errorMessage;
        private readonly DateTime? _from;
        private readonly DateTime? _to;
        private readonly int? _daysBack;
        private bool _initialized;
        #endregion

        public StaticTimeSeries(AsyncServerConnection connection,
                                SymbolData symbolData,
                                MissingBarOptions missingBarOptions,
                                DateTime from,
                                DateTime to)
		{
		    _connection = connection;
		    _symbolData = symbolData;
		    _missingBarOptions = missingBarOptions;
			_timeLine = new DailyTimeLine(DaysOfWeek.Weekdays);
		    
            Trace.TraceInformation("Creating time series. {0}", _symbolData);
			// _daysBack is never set in this constructor, so only the FillBefore options can make
			// this false. Otherwise the query is widened by a year on each side:
			// 2020-03-01..2020-06-01 becomes 2019-03-01..2021-06-01.
			QueryDatesCondition queryDatesCondition = ShouldFetchAdditionalData() ?
			    new QueryDatesCondition(from.AddYears(-1), to.AddYears(1)) : new QueryDatesCondition(from, to);
			_request = MakeQuery(_connection, _symbolData, queryDatesCondition);
			_request.ResponseReceived += OnResponseReceived;

            // The clamp affects only _from, which is used later for additional requests; the main
            // query above was already built from the unclamped date.
            if (from.CompareTo(DateTime.Today) > 0)
		    {
                _from = DateTime.Today;
		    }
		    else
                _from = from;
            _to = to;
	    }

        public StaticTimeSeries(AsyncServerConnection connection,
                                SymbolData symbolData,
                                MissingBarOptions missingBarOptions,
                                DateTime to,
                                int daysBack)
            : this(connection, symbolData, missingBarOptions, new QueryDatesCondition(to, daysBack))
        {
            _to = to;
            _daysBack = daysBack;
        }

        public void AddBarForDate(DateTime date)
        {
            BarType bar = new BarType
                              {
                                  ClearValues = true,
                                  TradeDate = date
                              };
            _dailyBars.Add(bar);
        }
	    
        #region Constructor helpers
        private StaticTimeSeries(AsyncServerConnection connection,
                                 SymbolData symbolData,
                                 MissingBarOptions missingBarOptions,
                                 QueryDatesCondition queryDatesCondition)
		{
		    _connection = connection;
		    _symbolData = symbolData;
		    _missingBarOptions = missingBarOptions;
			_timeLine = new DailyTimeLine(DaysOfWeek.Weekdays);
		    
            Trace.TraceInformation("Creating time series. {0}", _symbolData);
			_request = MakeQuery(_connection, _symbolData, queryDatesCondition);
			_request.ResponseReceived += OnResponseReceived;
		}
        #endregion

        #region Event handlers
        private bool IsInterpolateMissingBars()
        {
            // These three options interpolate gaps and, like FillMissingWithWeekBefore and
            // Month1sale, take the fetch-before path in FetchAdditionalData.
            return _missingBarOptions == MissingBarOptions.CloseAndAverage
                   || _missingBarOptions == MissingBarOptions.VolumeAndOpenInterest
                   || _missingBarOptions == MissingBarOptions.VolumeAndOpenInterestWithPrevOpenInterest;
        }
        
        private void OnResponseReceived(IAsyncQueryResult<BarType> result)
        {
            // A null request means there is nothing to read status or bars from, so the response
            // is ignored.
            if (_request == null)
                return;
            
            _status = _request.DownloadStatus.ToSynchronizationStatus();
            _errorMessage = _request.ErrorDescription != null ? _request.ErrorDescription.ToString() : null;
            Trace.TraceInformation("Received response from server. Status is {0}. {1}", _status, _symbolData);

			if (Status == SynchronizationStatus.Active)
			{
				// Bars without a trade date are dropped because From and the merge code read
				// TradeDate.Value.
				_dailyBars = _request.Where(bar => bar.TradeDate.HasValue).ToList();
			}
            else if (_status == SynchronizationStatus.Error)
            {
                Trace.TraceError(_errorMessage);
            }

		    // The request is released first. A failed download notifies listeners at once; an
		    // Active one goes on to fetch additional bars, which notifies them in turn.
		    InternalDispose(_request);
		    _request = null;
		    if (_status == SynchronizationStatus.Active)
		        FetchAdditionalData();
		    else
		        NotifyListeners();
        }

        private bool ShouldFetchAdditionalData()
        {
            // The FillBefore options never fetch extra bars. For a days-back series, week-before,
            // Month1sale and the interpolating options don't either. With daysBack=10 and
            // Month1sale the result is false, but with a date range it is true.
            bool analysis3W = _missingBarOptions == MissingBarOptions.VolumeAndOpenInterestFillBefore ||
                              _missingBarOptions == MissingBarOptions.VolumeAndOpenInterestWithPrevOpenInterestFillBefore;
            bool fillIfWeekly = _daysBack.HasValue &&
                                (_missingBarOptions == MissingBarOptions.FillMissingWithWeekBefore ||
                                 _missingBarOptions == MissingBarOptions.Month1sale ||
                                 IsInterpolateMissingBars());
            return !analysis3W && !fillIfWeekly;
        }

        private void FetchAdditionalData()
        {
            if (!ShouldFetchAdditionalData())
            {
                NotifyListeners();
                return;
            }
            Trace.TraceInformation("Requesting additional bars for data filling. {0}", _symbolData);
            // When _daysBack is set, these options already made ShouldFetchAdditionalData false.
            // So the before branch runs only for a date-range series, where _from has a value.
            bool requestBefore = _missingBarOptions == MissingBarOptions.FillMissingWithWeekBefore ||
                                 _missingBarOptions == MissingBarOptions.Month1sale ||
                                 IsInterpolateMissingBars();
            QueryDatesCondition queryDatesCondition = requestBefore
                ? new QueryDatesCondition(_from.Value, 3)
                : new QueryDatesCondition(_to.Value, _to.Value.AddMonths(1));
            _additionalRequest = MakeQuery(_connection, _symbolData, queryDatesCondition);
            if (requestBefore)
            {
                _additionalRequest.ResponseReceived += OnAdditionalBarsReceivedBefore;

                // The before path also fetches the month after _to, so both ends get bars to fill
                // from.
                _secondAdditionalRequest = MakeQuery(_connection, _symbolData, new QueryDatesCondition (_to.Value, _to.Value.AddMonths(1)));
                _secondAdditionalRequest.ResponseReceived += OnAdditionalBarsReceivedAfter;
            }
            else
                _additionalRequest.ResponseReceived += OnAdditionalBarsReceivedAfter;
        }

        private void OnAdditionalBarsReceivedAfter(IAsyncQueryResult<BarType> request)
        {
            OnAdditionalBarsReceived(request, false);
        }

        private void OnAdditionalBarsReceivedBefore(IAsyncQueryResult<BarType> request)
        {
            OnAdditionalBarsReceived(request, true);
        }

        private void OnAdditionalBarsReceived(IAsyncQueryResult<BarType> additionalRequest, bool requestBefore)
        {
            if (additionalRequest == null)
                return;
            Trace.TraceInformation("Additional bars for data filling received from server. Status is {0}. {1}", 
                additionalRequest.DownloadStatus, _symbolData);
            
            if (Status == SynchronizationStatus.Active)
            {
                // Additional bars merge only while the main series is Active; otherwise they are
                // discarded.
                IEnumerable<BarType> list = additionalRequest.Where(bar => bar.TradeDate.HasValue);
                if (requestBefore)
                {
                    DateTime first = _dailyBars.Count > 0 ? _dailyBars.First().TradeDate.Value : DateTime.MaxValue;
                    // Keeps only bars strictly before the current first bar. If stored bars start
                    // on Mar 5 and Mar 2..6 arrive, Mar 2, 3 and 4 are inserted. An empty list
                    // uses MaxValue, so every bar is taken.
                    list = list.TakeWhile(bar => bar.TradeDate < first);
                    _dailyBars.InsertRange(0, list);
                }
                else
                {
                    DateTime last = _dailyBars.Count > 0 ? _dailyBars.Last().TradeDate.Value : DateTime.MinValue;
                    // Mirror of the before case: bars on or before the current last date are
                    // skipped. An empty list uses MinValue, so all are appended.
                    list = list.SkipWhile(bar => bar.TradeDate <= last);
                    _dailyBars.AddRange(list);
                }

                // Adds a cleared placeholder dated the day before _from at the front. It runs on
                // every additional response that merges.
                if (_missingBarOptions == MissingBarOptions.FillMissingWithPrevBar && _from.HasValue)
                {
                    BarType bar = new BarType { ClearValues = true, TradeDate = _from.Value.AddDays(-1) };
                    _dailyBars.Insert(0, bar);
                }
            }

            // The after-only options have just one extra request, so a single response finishes
            // the job.
            if (!IsInterpolateMissingBars() &&
                _missingBarOptions != MissingBarOptions.FillMissingWithWeekBefore &&
                _missingBarOptions != MissingBarOptions.Month1sale)
            {
                InternalDispose(_additionalRequest);
                _additionalRequest = null;
                NotifyListeners();
                
                return;
            }

            // Reached only on the before path, where both extra requests exist. Listeners are
            // notified here only when both requests have finished.
            if (_additionalRequest.IsTerminalState() && _secondAdditionalRequest.IsTerminalState())
			{
				InternalDispose(_additionalRequest);
				InternalDispose(_secondAdditionalRequest);
				_additionalRequest = _secondAdditionalRequest = null;
                NotifyListeners();
			}
        }

        #endregion

        #region Private methods
        private void NotifyListeners()
        {
            // The delegate is read again before each raise because a handler can unsubscribe
            // during the first one.
            PropertyChangedEventHandler copy = PropertyChanged;
            if (copy != null)
                copy.Invoke(this, new PropertyChangedEventArgs("Status"));
            copy = PropertyChanged;
            if (copy != null)
                copy.Invoke(this, new PropertyChangedEventArgs("ErrorMessage"));
            
            if (_status == SynchronizationStatus.Active)
            {
                // Initialized fires only on the first Active notification; Changed fires on every
                // Active one.
                if (!_initialized)
                {
                    _initialized = true;
                    if (Initialized != null)
                        Initialized(this, new TimeSeriesChangedEventArgs(this));
                }
                if (Changed != null)
                    Changed(this, new TimeSeriesChangedEventArgs(this));

            }
        }


        private IQueryResultWrapper<BarType> MakeQuery(AsyncServerConnection connection,
                                                           SymbolData symbolData,
                                                           QueryDatesCondition queryDatesCondition)
        {
			// A symbol with a calendar is fetched through a market script query built as text. Any
			// other symbol uses the daily query, built from expression predicates.
			if (!String.IsNullOrEmpty(symbolData.Calendar))
			{
				var staticQueryConditions = ScriptRequestHelper.MakeConditionsList(symbolData, queryDatesCondition.GetConditionString());

				var selectorString = SelectorString();
				string scriptText = ScriptRequestHelper.MakeCalendarQueryString(
					ScriptRequestHelper.GetDailyRequest,
					selectorString,
					staticQueryConditions,
					symbolData.Calendar);

                StaticQuery<KnownFields> query = connection.MarketScriptQuery();
			    return QueryResultsLifetimeManager.GetCachedWithCondition(query.Async)
			        .Where(scriptText)
			        .Select(Selector(symbolData, BarInterval.Daily));
			}

            StaticQuery<KnownFields> query1 = connection.GetDaily();
		    var request = QueryResultsLifetimeManager.GetCachedWithPredicate(query1.Async)
                .Where(row => row.PriceSymbol == symbolData.GetSymbolWithConversionFormula() && row.DailyBarInterval == BarInterval.Daily)
                .Where(queryDatesCondition.GetExpression());
            // ISO and rollover filters are added only when the symbol carries them; a rollover
            // must also pass IsValid.
            if (symbolData.IsoParams != null)
                request = request.Where(SymbolDataExtender.IsoAwareQueryCondition(symbolData.IsoParams));
            if (symbolData.Rollover != null && symbolData.Rollover.IsValid())
                request = request.Where(SymbolDataExtender.RolloverSubcondition(symbolData.Rollover));
            return request.Select(Selector(symbolData, BarInterval.Daily));
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Trace.TraceInformation("Disposing of time series. {0}", _symbolData);
			// All three requests are released; InternalDispose ignores null, so requests that were
			// never made are fine.
			InternalDispose(_request);
			InternalDispose(_additionalRequest);
			InternalDispose(_secondAdditionalRequest);

			// Clearing the events drops every subscriber, so a later response notifies no one.
			_initialized = false;
            Initialized = null;
            Changed = null;
            PropertyChanged = null;
        }

        #endregion

        #region Implementation of GetIterator

        public Iterator<FieldReader>  GetIterator()
        {
		    // Starts at index -1 over the live list, so later merges or replacements affect only
		    // iterators created afterwards.
		    return new FutureDailyBarIterator<BarType>(_dailyBars, -1);
        }

        public TimeLine TimeLine
        {
            get { return _timeLine; }
        }

        public virtual Iterator<FieldReader> From(DateTime dt)
        {
            // Compares by trade date only. A negative result is treated as the complement of the
            // insertion point, so the index of the last bar before dt is used. For bars Mar 2, 3
            // and 5, Mar 4 gives ~2 - 1 = 1 (Mar 3), and Mar 3 10:00 also lands on Mar 3. When dt
            // precedes every bar the result is -1, which is kept.
            int index = _dailyBars.BinarySearch(0, _dailyBars.Count, dt, bar => bar.TradeDate.Value.Date, Comparer<DateTime>.Default);
            if (index < -1)
                index = ~index - 1;

            return new FutureDailyBarIterator<BarType>(_dailyBars, index);
        }

        #region Available fields
        private static readonly Field[] _availableFields = new Field[]
        {
            Fields.Open, Fields.High, Fields.Low, Fields.Close, Fields.MidPoint,
            Fields.Volume, Fields.OpenInterest, Fields.Weight,
            Fields.DisplayDate, Fields.ExpirationDate
        };

	    public IEnumerable<Field> AvailableFields
	    {
			get
			{
                return _availableFields;
			}
		}

		public Field DefaultField
		{
			get { return Fields.Close; }
		}
        #endregion

        #region Members of TimeSeries
		public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

	    public event EventHandler<TimeSeriesChangedEventArgs> Changed;

	    public event EventHandler<FieldsChangedEventArgs>
			 FieldsChanged { add { } remove { } }
	    
	    
        public SynchronizationStatus Status
	    {
	        get { return _status; }
	    }

	    public string ErrorMessage
	    {
	        get { return _errorMessage; }
	    }

	    public bool IsInitialized
	    {
	        get { return _initialized; }
	    }
        #endregion

        #region INotifyPropertyChanged
        
	    public event PropertyChangedEventHandler  PropertyChanged;
        #endregion
        
        #region SynchronizationStatus
        private void InternalDispose(IAsyncQueryResult<BarType> request)
        {
            // Accepts null so callers need not check whether a request was created.
            if (request == null) return;

            request.Dispose();
            request = null;
        }

        #endregion SynchronizationStatus

        #endregion

        #region Implementation of an abstract member of Iterable
        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {		
		    return GetIterator();
        }

	    #endregion
	    #region Virtual methods
	    protected virtual Expression<Func<KnownFields, BarType>> Selector(SymbolData data, BarInterval interval)
        {
            // Runs during construction through MakeQuery, so an override executes before a derived
            // class's constructor body. It projects the rows on both query paths.
            return data.FutureFieldsSelector<BarType>(interval);
        }

	    protected virtual string SelectorString()
	    {
	        // Used only on the calendar path, as the field list in the script text.
	        return ScriptRequestHelper.FutureFieldsSelectorString;
	    }
	    #endregion
	}
}
