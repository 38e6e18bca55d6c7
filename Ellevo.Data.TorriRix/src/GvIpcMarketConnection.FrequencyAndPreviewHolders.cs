/*
 * Works out a symbol's native sampling frequency and holds a delayed history preview, both as
 * nested helpers of the market connection. The frequency provider waits for the symbol to resolve.
 * It then uses the native frequency carried by the symbol info when that parses; otherwise it
 * queries forward-curve rows and estimates a frequency from the gaps between their display dates.
 * The preview holder arms a 300 ms one-shot timer on construction and creates the preview series
 * when the timer fires. Parking cancels a pending timer, resurrection re-arms it only while no
 * series exists, and release disposes the series.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    public partial class GvIpcMarketConnection : MarketConnection, IDisposable, WrappableMarketConnection, TimeSeriesFacet, SymbolTreeFacet, SymbolSearchFacet, CredentialsFacet, CredentialsProviderFacet, ChangePasswordFacet, AuthTokenProviderFacet, IdentityProviderFacet, SymbolTreeServiceFacet, UnitFacet, OptionChainModelFacet, ProductIdFacet, UserDefinedSymbolsFacet, LiveExchangeRateSourceListFacet, CurveFacet, ServerConnectionFacet, StatusFacet, QuoteFacet, DynamicQuoteFacet, NewsFacet, PriceFormatFacet, OptionAnalyticsFacet, OptionChainAnalyticsFacet, SymbolChainFacet, RootSymbolsFacet, AlertsFacet, AvalancheListener, TimeZonesFacet, PermissionedComponentsFacet, ExchangesFacet, DataProvidersFacet, BroadcastMessageFacet, IBroadcastMessageListener, AsyncServerConnectionListener, QuoteChainFacet, VolumeAtPriceFacet, DataHubSymbolsFacet, ICredentialsExpirationListener, IServerUnreachabilityListener, LocalSymbolsFacet, UploadPriceFacet, ChatFacet, HolidaysFacet, FieldSetFacet, HistoryPreviewFacet, LiveTableFacet, SymbolPropertiesFacet, CalendarsFacet, DataHubChainFacet, DataHubMetadataFacet, Data.CurveBuilderLink.CurveBuilderFavoritesFacet, ExchangesAndDataProvidersFacet, ConnectionInfoFacet, NativeFrequencyFacet
    {
        private sealed partial class NativeFrequencyProvider : SynchronizedResult<VeldeliaSymbolFrequency>, IRefCounted
        {
            /// <summary>
            /// Sorts the dates, takes the gaps between neighbours and classifies the smallest gap.
            /// Zero or one date gives null.
            /// </summary>
            private static VeldeliaSymbolFrequency EstimateFrequency(IEnumerable<DateTime> result)
            {
                var orderedResult = result.OrderBy(d => d).ToArray();
                if (orderedResult.Length <= 1)
                    return null;

                // n dates give n-1 gaps. A duplicate date gives a zero gap, which ends in a
                // zero-minute result.
                var diffs = new DateDiff[orderedResult.Length - 1];
                for (int i = 0; i < diffs.Length; i++)
                    diffs[i] = DateDiff.Subtract(orderedResult[i + 1], orderedResult[i]);

                var times = orderedResult.Select(dt => dt.TimeOfDay);
                // Dates count as whole-day only when every time is midnight, or every time is
                // noon. A mix of the two does not count.
                bool hasWholeDayTimes =
                    times.All(t => t == TimeSpan.Zero) ||
                    times.All(t => t == TimeSpan.FromHours(12));

                // Min orders gaps by Years, then Months, then Span. Months count calendar-month
                // boundaries and ignore the day, so 2020-01-31 to 2020-02-01 has Months 1 even
                // though its Span is one day, and it becomes Monthly 1.
                var minDdiff = diffs.Min();

                if (hasWholeDayTimes)
                {
                    // Years can be one or more only when every gap spans at least twelve calendar
                    // months. For example, Jan 2019 to Jan 2021 gives Years 2 and so Yearly 2.
                    if (minDdiff.Years >= 1)
                        return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Yearly, minDdiff.Years, VeldeliaWeeklyFrequencyDay.None);

                    if (minDdiff.Months >= 1)
                    {
                        // A 12-month gap already counts as Years 1, so only 3, 6 or 9 months reach
                        // this point. A 6-month gap gives Quarterly 2, and 5 months give Monthly
                        // 5.
                        if (minDdiff.Months % 3 == 0)
                            return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Quarterly, minDdiff.Months / 3, VeldeliaWeeklyFrequencyDay.None);
                        else
                            return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Monthly, minDdiff.Months, VeldeliaWeeklyFrequencyDay.None);
                    }

                    // This is reached only when some gap stays inside one calendar month. That
                    // gap's exact span decides between weekly and daily.
                    if (minDdiff.Span.TotalDays >= 1)
                    {
                        if (minDdiff.Span.TotalDays % 1 == 0)
                        {
                            // For example, a 14-day gap gives Weekly 2, anchored on the weekday of
                            // the earliest date.
                            if ((int)minDdiff.Span.TotalDays % 7 == 0)
                            {
                                var dayOfWeek = orderedResult[0].DayOfWeek;
                                return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Weekly, (int)minDdiff.Span.TotalDays / 7, dayOfWeek);
                            }

                            // For example, Monday-to-Friday dates with a 1-day minimum gap give
                            // TradingDays 1. If any date falls on a weekend, the result is
                            // CalendarDays instead.
                            var containsWeekend = orderedResult.Any(dt => dt.DayOfWeek == DayOfWeek.Sunday || dt.DayOfWeek == DayOfWeek.Saturday);
                            if (containsWeekend)
                            {
                                return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.CalendarDays, (int)minDdiff.Span.TotalDays, VeldeliaWeeklyFrequencyDay.None);
                            }
                            else
                            {
                                return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.TradingDays, (int)minDdiff.Span.TotalDays, VeldeliaWeeklyFrequencyDay.None);
                            }
                        }
                    }
                }

                // Times that are not whole-day, and whole-day gaps under one day, fall through to
                // here. For example, 90 minutes has TotalHours 1.5, which is not whole, so it goes
                // on to Minutes 90.
                if (minDdiff.Span.TotalHours >= 1)
                {
                    if (minDdiff.Span.TotalHours % 1 == 0)
                        return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Hours, (int)minDdiff.Span.TotalHours, VeldeliaWeeklyFrequencyDay.None);
                }

                // This truncates to whole minutes, so a gap under one minute gives 0.
                return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Minutes, (int)minDdiff.Span.TotalMinutes, VeldeliaWeeklyFrequencyDay.None);
            }


            /// <summary>
            /// Years and Months come only from the year and month fields of the two dates, while
            /// Span is the exact elapsed time.
            /// </summary>
            private readonly struct DateDiff : IComparable<DateDiff>
            {
                public readonly int Years;
                public readonly int Months;
                public readonly TimeSpan Span;

                public static DateDiff Subtract(DateTime a, DateTime b)
                {
                    // For example, a = 2021-03-10 and b = 2020-11-25 give (24255 - 24251) = 4
                    // months and 4 / 12 = 0 years. The caller passes the later date first, so the
                    // values are not negative.
                    return new DateDiff(
                        (a.Year * 12 + a.Month - (b.Year * 12 + b.Month)) / 12,
                        a.Year * 12 + a.Month - (b.Year * 12 + b.Month),
                        a - b);
                }

                /// <summary>
                /// This is a lexicographic order on years, then months, then span. Min relies on it
                /// to pick the smallest gap.
                /// </summary>
                int IComparable<DateDiff>.CompareTo(DateDiff other)
                {
                    var c = Years.CompareTo(other.Years);
                    if (c != 0) return c;
                    c = Months.CompareTo(other.Months);
                    if (c != 0) return c;
                    return Span.CompareTo(other.Span);
                }

                public DateDiff(int years, int months, TimeSpan span)
                {
                    this.Years = years;
                    this.Months = months;
                    this.Span = span;
                }
            }


            public int RefCount { get { return _refCount; } }

            public VeldeliaSymbolFrequency Result { get; private set; }

            public SynchronizationStatus Status { get; private set; }

            public string ErrorMessage { get; private set; }

            public int? ErrorCode { get; private set; }

            public event PropertyChangedEventHandler PropertyChanged;

            public void Dispose()
            {
            }

            public void IncrementRefCount()
            {
                // The increment is atomic, so acquirers on separate threads do not lose counts.
                Interlocked.Increment(ref _refCount);
            }

            private void OnSymbolResolutionChanged(object sender, PropertyChangedEventArgs e)
            {
                // Reacts only to a status notification that arrives after the symbol has left
                // Synchronizing. It then unsubscribes, so resolution is handled once.
                if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true) && _symbol.Status != SynchronizationStatus.Synchronizing)
                {
                    OnSymbolResolved();
                    _symbol.PropertyChanged -= OnSymbolResolutionChanged;
                }
            }

            private void OnSymbolResolved()
            {
                var symbolStatus = _symbol.Status;
                switch (symbolStatus)
                {
                    // While the symbol is still resolving, the provider's state is left as it is.
                    case SynchronizationStatus.Synchronizing:
                        break;
                    case SynchronizationStatus.Synchronized:
                        // A null IsValidSymbol is treated as invalid, the same as false.
                        if (_symbol.IsValidSymbol != true)
                        {
                            Status = SynchronizationStatus.OutOfSync;
                            ErrorMessage = "Invalid symbol.";
                            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                        }
                        else if (_symbol is MarketSymbolInfo ms && VeldeliaSymbolFrequency.TryParse(ms.NativeFrequency, out var nativeFrequency))
                        {
                            // A parseable native frequency from the market symbol info wins
                            // outright, and no curve query is made.
                            Result = nativeFrequency;
                            Status = SynchronizationStatus.Synchronized;
                            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                        }
                        else
                        {
                            // As a fallback, it estimates from forward-curve rows whose root
                            // equals the symbol, whose CurveSize is 7 and that have a display
                            // date.
                            var query = QueryGenerators.GetForwardCurve(_connection)
                                .Awaitable
                                .Where(row => row.CurveRoot == _symbol.Symbol && row.CurveSize == 7 && row.DisplayDateTime != null);
                            // When a curve date is set, the estimate uses only that curve's rows.
                            if (_curveDate != null)
                                query = query.Where(row => row.CurveDate == _curveDate);
                            query
                            .Select(row => row.DisplayDateTime.Value)
                            .ContinueWith(t =>
                            {
                                // Only a completed query yields an estimate. Fewer than two dates
                                // still set Synchronized, but with a null Result.
                                if (t.Status == TaskStatus.RanToCompletion)
                                {
                                    Result = EstimateFrequency(t.Result);
                                    Status = SynchronizationStatus.Synchronized;
                                }
                                else
                                {
                                    Status = SynchronizationStatus.OutOfSync;
                                    ErrorMessage = "Unable to estimate frequency";
                                    // A cancelled query has no exception, so the message stays
                                    // without a suffix.
                                    if (t.Exception != null)
                                        ErrorMessage += ": " + t.Exception.Message;
                                }
                                PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                            });
                        }

                        break;
                    case SynchronizationStatus.OutOfSync:
                        // A failed symbol resolution carries the symbol's own error message over
                        // to this provider.
                        Status = SynchronizationStatus.OutOfSync;
                        ErrorMessage = _symbol.ErrorMessage;
                        PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                        break;
                }
            }
        }

        /// <summary>
        /// The holder starts with a reference count of one, held by its creator.
        /// </summary>
        private class HistoryPreviewHolder : RefCountedImpl, HistoryPreviewResult, TimedRequestCacheParkAware
        {
            private readonly string _symbol;
            private readonly AsyncServerConnection _connection;
            private readonly FieldSet _fieldSet;
            private readonly SynchronizationContext _context;
            private readonly SynchronizationStatusSource _status;

            private Timer _timer;
            private readonly object _timerSync = new object();

            internal HistoryPreviewHolder(string symbolName, FieldSet fieldSet, AsyncServerConnection connection, Action onReleasedAction, ReleasingCallback onReleasing) :
                base(onReleasedAction, onReleasing, 1)
            {
                _symbol = symbolName;
                _connection = connection;
                // The creator's context is captured so that Bars change notifications are posted
                // back to it.
                _context = SynchronizationContext.Current;
                _fieldSet = fieldSet;
                _status = new SynchronizationStatusSource();
                // Status reads Synchronizing until the preview series exists and becomes the
                // status source.
                _status.Source = new SynchronizationStatusStub(SynchronizationStatus.Synchronizing, null);
                // Status notifications from the source are re-raised with this holder as the
                // sender.
                _status.PropertyChanged += (s, args) => PropertyChanged?.Invoke(this, args);

                StartTimer();
            }

            public SynchronizationStatus Status { get { return _status.Status; } }

            public string ErrorMessage { get { return _status.ErrorMessage; } }

            public event PropertyChangedEventHandler PropertyChanged;

            public TimeSeries Bars
            {
                get { return _bars; }
                private set
                {
                    _bars = value;
                    // The notification is posted, not raised inline, so listeners may receive it
                    // after the value has already been replaced or released.
                    _context.Post(_ => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bars))), null);
                }
            }

            public void OnParked()
            {
                // Parking stops a pending timer so no series is built while parked. Any series
                // already built is kept.
                lock (_timerSync)
                {
                    if (_timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }

            public void OnResurrected()
            {
                lock (_timerSync)
                {
                    // A series that already exists is live, so re-arming applies only while Bars
                    // is null.
                    if (Bars is null)
                    {
                        // we are not live, start timer again.
                        StartTimer();
                    }
                }
            }

            private void StartTimer()
            {
                // if previous timer still exists, kill it.
                if (_timer != null)
                    _timer.Dispose();

                // One-shot: the timer fires once after 300 ms with no repeat period.
                _timer = new Timer(OnTimerTick, null, 300, Timeout.Infinite);
            }

            private void OnTimerTick(object state)
            {
                lock (_timerSync)
                {
                    // A callback already queued when the timer was disposed by parking finds the
                    // timer null and does nothing.
                    if (_timer is null)
                        return;

                    _timer.Dispose();
                    _timer = null;

                    // If a series already exists, the tick only clears the timer and does not
                    // build a second series.
                    if (Bars != null)
                        return;

                    Bars = new HistoryPreviewTimeSeries(_symbol, _fieldSet, _connection, 5);
                    // From here on, Status and ErrorMessage follow the preview series.
                    _status.Source = Bars;
                }
            }

            private TimeSeries _bars;
            /// <summary>
            /// On release, the preview series is disposed and dropped, so later reads of Bars
            /// return null.
            /// </summary>
            protected override void OnReleased()
            {
                base.OnReleased();
                _bars?.Dispose();
                _bars = null;
            }
        }
    }
}
