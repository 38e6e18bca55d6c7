/*
 * Caches holiday and rollover calendar days per calendar expression and date range, backed by
 * loader hubs that query an Avalanche connection. GetCalendarDays checks in a fixed order: first a
 * remembered 404 error for the calendar type, then the static cache of finished results, then the
 * live cache of hubs. If none of these answers, it creates a new Hub and returns a per-context
 * view from it. Closures passed to each hub store the finished days in the static cache and remove
 * that hub from the live cache. Both dictionaries and both error slots share one lock, and Purge
 * resets all of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class CalendarDaysCache
    {
        private readonly IAvalancheConnection _connection;
        /// <summary>
        /// Finished results, keyed by calendar expression (ignoring case) plus the exact ordered
        /// date range.
        /// </summary>
        private readonly Dictionary<HubKey, CachedRange> _staticCache;
        /// <summary>
        /// Hubs looked up by the same key so a matching request can reuse one instead of starting
        /// another query.
        /// </summary>
        private readonly Dictionary<HubKey, Hub> _liveCache;
        /// <summary>
        /// Single lock for both dictionaries and both error slots; the closures that hubs invoke
        /// take it as well.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// After a 404 for a holiday calendar, every later holiday request returns this error
        /// without querying until Purge clears it.
        /// </summary>
        private (int? code, string message)? _holidayError;
        /// <summary>
        /// Same as the holiday slot, but for every calendar type other than Holiday.
        /// </summary>
        private (int? code, string message)? _rolloverError;

        public CalendarDaysCache(IAvalancheConnection connection)
        {
            ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
            _connection = connection;
            // Both dictionaries use the same comparer, so name case never splits entries.
            _staticCache = new Dictionary<HubKey, CachedRange>(DefaultHubKeyComparer);
            _liveCache = new Dictionary<HubKey, Hub>(DefaultHubKeyComparer);
        }

        /// <summary>
        /// Forgets cached results, hubs and remembered errors, so the next request queries the
        /// server again; hubs are dropped from the dictionary, not disposed.
        /// </summary>
        public void Purge()
        {
            lock (_syncRoot)
            {
                _staticCache.Clear();
                _liveCache.Clear();
                _holidayError = null;
                _rolloverError = null;
            }
        }

        /// <summary>
        /// Returns either a static result (remembered error or cached days) or a live per-context
        /// view from a hub; throws if the symbol or its Expression is null.
        /// </summary>
        public CalendarDaysResult GetCalendarDays(CalendarEntity calendarSymbol, Date startDate, Date endDate,
            SyncContextKey syncContext)
        {
            ExceptionHelpers.ThrowIfNull(calendarSymbol, nameof(calendarSymbol));
            ExceptionHelpers.ThrowIfNull(calendarSymbol.Expression, nameof(calendarSymbol), "Invalid calendar symbol.");

            var calendarExpression = calendarSymbol.Expression!;
            var calendarType = calendarSymbol.Type;

            // Swaps the bounds so start is never after end; a request from the 10th back to the
            // 1st becomes the 1st to the 10th. StaticCalendarDaysResult throws on a reversed
            // range.
            void normalizeRange()
            {
                if (startDate > endDate)
                {
                    Date t = endDate;
                    endDate = startDate;
                    startDate = t;
                }
            }

            normalizeRange();

            Hub? hub = null;
            // Built after normalizing, so a reversed request shares cache entries with the ordered
            // one.
            var viewKey = new ViewKey(startDate, endDate);
            var hubKey = new HubKey(calendarExpression!, viewKey);

            // Called by the hub with its result; stores it under this call's key so later calls
            // skip the hub, then evicts that hub.
            void onLoaded(ReadOnlyArray<CalendarDayInfo> datesResult)
            {
                lock (_syncRoot)
                {
                    _staticCache[hubKey] = new CachedRange(startDate, endDate, datesResult);
                    tryPurgeLiveCache();
                }
            }

            // Only code 404 is remembered, and per calendar type rather than per calendar, so one
            // missing holiday calendar makes every holiday request return the error. Other errors
            // are left to the hub's own status.
            void onError(string message, int? code)
            {
                if (code == 404)
                {
                    lock (_syncRoot)
                    {
                        if (calendarType == CalendarType.Holiday)
                            _holidayError = (code, message);
                        else _rolloverError = (code, message);
                    }
                }
            }

            void onReleased()
            {
                lock (_syncRoot)
                {
                    tryPurgeLiveCache();
                }
            }

            // Removes the entry only if it is the same hub instance this call captured, so a newer
            // hub under the same key is kept; callers must already hold _syncRoot.
            void tryPurgeLiveCache()
            {
                if (_liveCache.TryGetValue(hubKey, out var hubTmp) && ReferenceEquals(hub, hubTmp))
                    _ = _liveCache.Remove(hubKey);
            }

            lock (_syncRoot)
            {
                // Any type other than Holiday reads the rollover slot.
                var staticError = calendarType == CalendarType.Holiday ? _holidayError : _rolloverError;
                if (staticError != null)
                {
                    var (code, errorMsg) = staticError.Value;
                    return new StaticCalendarDaysResult(calendarSymbol, startDate, endDate,
                        QuadeRex.Collections.EmptyReadOnlyArray<CalendarDayInfo>.Instance,
                        SynchronizationStatus.Error, errorMsg, code);
                }

                // A cache hit returns Synchronized data with no hub involved.
                if (_staticCache.TryGetValue(hubKey, out var cachedRange))
                {
                    return new StaticCalendarDaysResult(calendarSymbol, startDate, endDate, cachedRange.Dates,
                        SynchronizationStatus.Synchronized);
                }
                if (!_liveCache.TryGetValue(hubKey, out hub))
                {
                    // The closures capture this call's hubKey and the local hub variable, which
                    // tryPurgeLiveCache compares against.
                    hub = new Hub(_connection, syncContext, calendarSymbol, startDate, endDate, onLoaded, onReleased, onError);
                }
            }

            // Throws instead of dereferencing if no hub was obtained from the lookup.
            if (hub == null)
            {
                ExceptionHelpers.Throw($"Failed to obtain or create Calendar Days loader instance for calendar '{calendarExpression}', from {startDate} to {endDate}.");
            }

            // Each sync context gets its own view onto the shared hub.
            return hub.GetPerContextView(syncContext);
        }

        /// <summary>
        /// Shared by every cache instance; HubKeyComparer delegates the date part to
        /// DefaultViewKeyComparer.
        /// </summary>
        private static readonly HubKeyComparer DefaultHubKeyComparer = new HubKeyComparer();
        private static readonly ViewKeyComparer DefaultViewKeyComparer = new ViewKeyComparer();

        [SuppressMessage("Style", "IDE0044:Add read-only modifier", Justification = "<Pending>")]
        private readonly struct CachedRange
        {
            public readonly Date StartDate;
            public readonly Date EndDate;
            public readonly ReadOnlyArray<CalendarDayInfo> Dates;

            public CachedRange(Date startDate, Date endDate, ReadOnlyArray<CalendarDayInfo> dates)
            {
                StartDate = startDate;
                EndDate = endDate;
                Dates = dates;
            }
        }

        /// <summary>
        /// Cache key: calendar expression plus the normalized date range.
        /// </summary>
        private readonly struct HubKey
        {
            public readonly string Name;
            public readonly ViewKey ViewKey;

            public HubKey(string name, ViewKey viewKey)
            {
                Name = name;
                ViewKey = viewKey;
            }
        }

        private sealed partial class HubKeyComparer : IEqualityComparer<HubKey>
        {
            bool IEqualityComparer<HubKey>.Equals(HubKey x, HubKey y) => Equals(in x, in y);

            /// <summary>
            /// Names compare ordinally ignoring case and dates compare exactly, so "cal" and "CAL"
            /// over the same range share an entry, while ranges that overlap but differ do not.
            /// </summary>
            public bool Equals(in HubKey x, in HubKey y)
            {
                return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)
                    && DefaultViewKeyComparer.Equals(in x.ViewKey, in y.ViewKey);
            }

            int IEqualityComparer<HubKey>.GetHashCode(HubKey obj) => GetHashCode(in obj);
        }

        [SuppressMessage("Style", "IDE0044:Add read-only modifier", Justification = "<Pending>")]
        private readonly struct ViewKey
        {
            public readonly Date StartDate;
            public readonly Date EndDate;

            public ViewKey(Date startDate, Date endDate)
            {
                StartDate = startDate;
                EndDate = endDate;
            }
        }

        private sealed partial class ViewKeyComparer : IEqualityComparer<ViewKey>
        {
            bool IEqualityComparer<ViewKey>.Equals(ViewKey x, ViewKey y) => Equals(in x, in y);

            public bool Equals(in ViewKey x, in ViewKey y)
            {
                // Both bounds must match; a range that contains another is still a different key.
                return x.StartDate == y.StartDate && x.EndDate == y.EndDate;
            }

            int IEqualityComparer<ViewKey>.GetHashCode(ViewKey obj) => GetHashCode(in obj);
        }

        [SuppressMessage("Style", "IDE0044:Add read-only modifier", Justification = "<Pending>")]
        private readonly struct DayRecord
        {
            public readonly Date? Date;
            public readonly string Description;
            public readonly string Relative;
            public readonly DateTime? StartDelivery;
            public readonly DateTime? EndDelivery;


            public DayRecord(Date? date, string relative, string description, DateTime? startDelivery, DateTime? endDelivery)
            {
                Date = date;
                Relative = relative;
                Description = description;
                StartDelivery = startDelivery;
                EndDelivery = endDelivery;
            }
        }

        /// <summary>
        /// Loader for one calendar and range; its base class fans results out to per-context views
        /// and reports results and release through the overrides below.
        /// </summary>
        private sealed class Hub : LiveResultHubBase<ReadOnlyArray<CalendarDayInfo>, CalendarDaysResult, SynchronizedResult<ReadOnlyArray<CalendarDayInfo>>>
        {
            private readonly Action<ReadOnlyArray<CalendarDayInfo>>? _onLoaded;
            private readonly Action? _onReleased;

            public Hub(IAvalancheConnection connection, SyncContextKey homeContext, CalendarEntity calendarSymbol,
                Date startDate, Date endDate, Action<ReadOnlyArray<CalendarDayInfo>>? onLoaded, Action? onReleased,
                Action<string, int?>? onError)
                : base(homeContext, onError)
            {
                ExceptionHelpers.ThrowIfNull(calendarSymbol, nameof(calendarSymbol));
                StartDate = startDate;
                EndDate = endDate;

                CalendarSymbol = calendarSymbol;
                _onLoaded = onLoaded;
                _onReleased = onReleased;

                // Builds the filtered query and assigns it to Query. Rollover calendars use the
                // rollover query and every other type uses the calendar-days query. Only Holiday
                // and Rollover map to a day type; any other type throws after the request has been
                // built.
                void execDownload()
                {
                    var args = new CalendarDaysQueryArgs(CalendarSymbol, startDate, endDate);
                    var calendar = args.Calendar.Expression;
                    var request = CalendarSymbol.Type == CalendarType.Rollover
                        ? AvalancheQueries.GetRolloverDays(connection)
                        : AvalancheQueries.GetCalendarDays(connection);

                    // Rows must match the calendar expression and both range bounds exactly; each
                    // OnDate string is parsed, and failures become null.
                    var query = request
                        .Where(row => row.Calendar == calendar && row.FromDate == args.StartDate && row.ToDate == args.EndDate)
                        .Select(row => new DayRecord(ParseDate(row.OnDate), null, row.Description, null, null));

                    var dayType = CalendarSymbol.Type switch
                    {
                        CalendarType.Holiday => CalendarDayType.Holiday,
                        CalendarType.Rollover => CalendarDayType.Rollover,
                        _ => throw new InvalidOperationException("Invalid calendar.")
                    };
                    Query = new QueryAdapter(dayType, query);
                }

                // The download setup goes through the home sync context rather than being called
                // directly here.
                SyncContextKeyHelpers.InvokeOrPost(homeContext, execDownload);
            }

            public CalendarEntity CalendarSymbol { get; }
            public Date StartDate { get; }
            public Date EndDate { get; }

            /// <summary>
            /// Tries three invariant-culture formats, tolerating surrounding whitespace. A value
            /// with a time and a trailing literal UTC matches the third format. Null or unmatched
            /// strings give null, and FromRecords skips those rows.
            /// </summary>
            private static Date? ParseDate(string? str)
            {
                string[] parseFormats =
                {
                    "yyyy-MM-dd",
                    "yyyy-MM-dd HH:mm:ss",
                    "yyyy-MM-dd HH:mm:ss \"UTC\""
                };

                if (DateTime.TryParseExact(str, parseFormats, CultureInfo.InvariantCulture,
                        DateTimeStyles.AllowWhiteSpaces, out var dt))
                {
                    return dt.AsDate();
                }

                return null;
            }

            protected override CalendarDaysResult CreateStaticView(ReadOnlyArray<CalendarDayInfo> result,
                SynchronizationStatus status, string errorMessage, int? errorCode)
            {
                return new StaticCalendarDaysResult(
                    CalendarSymbol, StartDate, EndDate, result, status, errorMessage, errorCode);
            }

            protected override CalendarDaysResult CreatePerContextView(SyncContextKey syncContext,
                Action onReleased, SynchronizationStatus status, string errorMessage, int? errorCode)
            {
                return new PerContextView(CalendarSymbol, StartDate, EndDate,
                    syncContext, onReleased, status, errorMessage, errorCode);
            }

            /// <summary>
            /// Accepts only a Synchronized status with a non-null Result; anything else reports no
            /// result.
            /// </summary>
            protected override bool TryHandleQueryResult(SynchronizedResult<ReadOnlyArray<CalendarDayInfo>> query, out ReadOnlyArray<CalendarDayInfo> result)
            {
                if (query.Status == SynchronizationStatus.Synchronized)
                {
                    var current = query.Result;
                    if (current != null)
                    {
                        result = current;
                        return true;
                    }
                }

                result = default;
                return false;
            }

            /// <summary>
            /// Forwards the result to the cache's onLoaded, which caches it and evicts this hub.
            /// </summary>
            protected override void OnResult(ReadOnlyArray<CalendarDayInfo> result)
            {
                _onLoaded?.Invoke(result);
            }

            protected override void OnReleased()
            {
                _onReleased?.Invoke();
            }

            /// <summary>
            /// Turns the DayRecord query into an array of CalendarDayInfo once no download is
            /// pending.
            /// </summary>
            private sealed class QueryAdapter : SynchronizedResultFromAsyncQuery<ReadOnlyArray<CalendarDayInfo>, DayRecord>
            {
                private readonly CalendarDayType _dayType;

                public QueryAdapter(CalendarDayType dayType, IAsyncQueryResult<DayRecord> query) : base(query, true)
                {
                    _dayType = dayType;
                }

                /// <summary>
                /// Returns true with the built array for NoDownload, false for Terminated, and null
                /// for any other status.
                /// </summary>
                protected override bool? TryInterpretResultOverride(IAsyncQueryResult<DayRecord> query, out ReadOnlyArray<CalendarDayInfo> result)
                {
                    switch (query.DownloadStatus)
                    {
                        case DownloadStatus.NoDownload:
                            result = FromRecords(_dayType, query).ToReadOnlyArray();
                            return true;
                        case DownloadStatus.Terminated:
                            result = default;
                            return false;
                        default:
                            result = default;
                            return null;
                    }
                }

                /// <summary>
                /// Skips records without a parsed date, and ordinals count only the kept records
                /// starting at 1; three records whose second has no date yield ordinals 1 and 2.
                /// </summary>
                private static IEnumerable<CalendarDayInfo> FromRecords(CalendarDayType dayType, IEnumerable<DayRecord> queryResult)
                {
                    int ordinal = 1;

                    foreach (var rec in queryResult)
                    {
                        if (rec.Date.HasValue)
                        {
                            yield return new CalendarDayInfo(ordinal++, dayType, rec.Date.Value,
                                rec.Relative, rec.Description, (Date?)rec.StartDelivery, (Date?)rec.EndDelivery);
                        }
                    }
                }
            }
        }

        [SuppressMessage("Style", "IDE0044:Add read-only modifier", Justification = "<Pending>")]
        private readonly struct CalendarDaysQueryArgs
        {
            public readonly CalendarEntity Calendar;
            public readonly Date StartDate;
            public readonly Date EndDate;

            public CalendarDaysQueryArgs(CalendarEntity calendar, Date startDate, Date endDate)
            {
                Calendar = calendar;
                StartDate = startDate;
                EndDate = endDate;
            }
        }

        /// <summary>
        /// Live view handed to one sync context; its data and status come from the
        /// LiveSynchronizedResultPerContextView base class.
        /// </summary>
        private sealed class PerContextView :
            LiveSynchronizedResultPerContextView<ReadOnlyArray<CalendarDayInfo>>,
            CalendarDaysResult
        {
            public PerContextView(CalendarEntity calendarSymbol, Date startDate, Date endDate, SyncContextKey syncContext,
                Action? onReleased, SynchronizationStatus status, string errorMessage, int? errorCode)
                : base(syncContext, onReleased, status, errorMessage, errorCode)
            {
                ExceptionHelpers.ThrowIfNull(calendarSymbol, nameof(calendarSymbol));
                CalendarSymbol = calendarSymbol;
                StartDate = startDate;
                EndDate = endDate;
            }

            public CalendarEntity CalendarSymbol { get; }
            public Date StartDate { get; }
            public Date EndDate { get; }
        }

        /// <summary>
        /// Immutable result; the constructor rejects a null symbol and an end date before the start
        /// date.
        /// </summary>
        private sealed class StaticCalendarDaysResult : CalendarDaysResult
        {
            public StaticCalendarDaysResult(CalendarEntity calendarSymbol, Date startDate, Date endDate,
                ReadOnlyArray<CalendarDayInfo> result, SynchronizationStatus status, string? errorMessage = default,
                int? errorCode = default)
            {
                ExceptionHelpers.ThrowIfNull(calendarSymbol, nameof(calendarSymbol));
                if (endDate < startDate)
                    ExceptionHelpers.ThrowArgumentOutOfRange($"Invalid date range: {startDate} -> {endDate}");
                CalendarSymbol = calendarSymbol;
                StartDate = startDate;
                EndDate = endDate;
                Result = result;
                Status = status;
                ErrorMessage = errorMessage;
                ErrorCode = errorCode;
            }

            public CalendarEntity CalendarSymbol { get; }
            public Date StartDate { get; }
            public Date EndDate { get; }

            /// <summary>
            /// Handlers are ignored because no property ever changes after construction.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged
            {
                add { }
                remove { }
            }

            public ReadOnlyArray<CalendarDayInfo> Result { get; }

            public SynchronizationStatus Status { get; }

            public string? ErrorMessage { get; }

            public int? ErrorCode { get; }

            /// <summary>
            /// Holds nothing to release.
            /// </summary>
            public void Dispose() { }
        }
    }
}
