using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal sealed class CalendarsCache
    {
        private readonly object _syncRoot = new object();

        private readonly IAvalancheConnection _connection;
        private readonly Func<IAvalancheConnection, SynchronizedResult<IEnumerable<CalendarInfo>>> _queryProvider;

        private ReadOnlyArray<CalendarInfo> _cachedCalendars;

        // can become non-null on a non-home thread - synchronize the access to it
        private CalendarsHub _calendarsHub;

        private StaticSynchronizedResult<ReadOnlyArray<CalendarInfo>> _errorClendarRetValue;

        // ----------

        public CalendarsCache(IAvalancheConnection connection, Func<IAvalancheConnection, SynchronizedResult<IEnumerable<CalendarInfo>>> queryProvider)
        {
            ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
            ExceptionHelpers.ThrowIfNull(queryProvider, nameof(queryProvider));

            _connection = connection;
            _queryProvider = queryProvider;
        }

        public void Purge()
        {
            lock (_syncRoot)
            {
                _cachedCalendars = default(ReadOnlyArray<CalendarInfo>);
                _calendarsHub = null;
                _errorClendarRetValue = null;
            }
        }

        // this method must be called from the thread that corresponds to the view sync context
        public SynchronizedResult<ReadOnlyArray<CalendarInfo>> GetCalendars(SyncContextKey syncContext)
        {
            CalendarsHub calendarsHub = null;
            bool releaseCallbackTriggered = false;

            lock (_syncRoot)
            {
                if (_errorClendarRetValue != null)
                    return _errorClendarRetValue;

                if (!_cachedCalendars.IsDefault)
                    return SynchronizedResultHelpers.MakeStatic(_cachedCalendars);

                // obtain the hub or create and initiate a new one
                if (!TryGetCachedCalendarsHub(out calendarsHub))
                {
                    calendarsHub = new CalendarsHub(_connection, _queryProvider, syncContext,
                        onReleased: delegate { OnCalendarsHubReleased(ref releaseCallbackTriggered, calendarsHub); },
                        onLoaded: c => OnCalendarsLoaded(c),
                        onError: OnCalendarsLoadError);

                    // we might have a race condition: onLoaded() or onError() might have
                    // been called synchronously from the HubBase ctor above (we're in the lock now so they block);
                    // then the hub might have been released immediately thus removing itself from per-thread cache;
                    // we need to detect that case and not set _calendarsHub as it could end up being a leftover
                    if (!releaseCallbackTriggered)
                        _calendarsHub = calendarsHub;
                }
            }

            if (calendarsHub == null)
                ExceptionHelpers.Throw(@"Failed to obtain or create Calendar List loader instance.");

            // return the per-context view; if per-context views from the same hub are asked
            // for at the same time by the same thread, we might return the same view instance
            // which should be no problem as long as the per-context instances are read-only
            return calendarsHub.GetPerContextView(syncContext);
        }

        private sealed class CalendarsHub : LiveResultHubBase<ReadOnlyArray<CalendarInfo>, SynchronizedResult<ReadOnlyArray<CalendarInfo>>, SynchronizedResult<IEnumerable<CalendarInfo>>>
        {
            private readonly Action _onReleased;
            private readonly Action<ReadOnlyArray<CalendarInfo>> _onLoaded;

            // ----------

            public CalendarsHub(IAvalancheConnection connection, Func<IAvalancheConnection, SynchronizedResult<IEnumerable<CalendarInfo>>> queryProvider, SyncContextKey homeContext,
                Action onReleased, Action<ReadOnlyArray<CalendarInfo>> onLoaded, Action<string, int?> onError)
                : base(homeContext, onError)
            {
                ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
                ExceptionHelpers.ThrowIfNull(onLoaded, nameof(onLoaded));

                _onReleased = onReleased;
                _onLoaded = onLoaded;

                Query = queryProvider(connection);
            }

            // ----------

            protected override string DebugInstanceName { get { return "Calendars Hub"; } }

            protected override SynchronizedResult<ReadOnlyArray<CalendarInfo>> CreateStaticView(ReadOnlyArray<CalendarInfo> result, SynchronizationStatus status, string errorMessage, int? errorCode)
            {
                return new StaticSynchronizedResult<ReadOnlyArray<CalendarInfo>>(status, errorMessage, errorCode, result);
            }

            protected override SynchronizedResult<ReadOnlyArray<CalendarInfo>> CreatePerContextView(SyncContextKey syncContext, Action onReleased,
                SynchronizationStatus status, string errorMessage, int? errorCode)
            {
                return new LiveSynchronizedResultPerContextView<ReadOnlyArray<CalendarInfo>>(syncContext, onReleased, status, errorMessage, errorCode, null);
            }

            protected override bool TryHandleQueryResult(SynchronizedResult<IEnumerable<CalendarInfo>> query, out ReadOnlyArray<CalendarInfo> result)
            {
                if (query.Status == SynchronizationStatus.Ok)
                {
                    // note: query.Result can be null!

                    var calendarArray = query.Result?.ToArray();
                    if (calendarArray != null)
                    {
                        Array.Sort(calendarArray, CalendarInfoComparison);
                        result = calendarArray.AsReadOnlyArray();
                        return true;
                    }
                }

                result = default(ReadOnlyArray<CalendarInfo>);
                return false;
            }

            protected override void OnResult(ReadOnlyArray<CalendarInfo> result)
            {
                _onLoaded?.Invoke(result);
            }

            protected override void OnReleased()
            {
                _onReleased?.Invoke();
            }

            // ----------

            private int CalendarInfoComparison(CalendarInfo x, CalendarInfo y)
            {
                return string.CompareOrdinal(x.Name, y.Name);
            }
        }

        private bool TryGetCachedCalendarsHub(out CalendarsHub cachedHub)
        {
            cachedHub = _calendarsHub;
            return cachedHub != null;
        }

        private void OnCalendarsLoaded(ReadOnlyArray<CalendarInfo> calendars)
        {
            lock (_syncRoot)
            {
                _cachedCalendars = calendars;
            }
        }

        private void OnCalendarsLoadError(string message, int? code)
        {
            if (code == 404)
            {
                lock (_syncRoot)
                {
                    _errorClendarRetValue = new StaticSynchronizedResult<ReadOnlyArray<CalendarInfo>>(SynchronizationStatus.DataError, message, code, EmptyReadOnlyArray<CalendarInfo>.Instance);
                }
            }
        }

        private void OnCalendarsHubReleased(ref bool releaseCallbackTriggered, CalendarsHub calendarsHub)
        {
            releaseCallbackTriggered = true;

            lock (_syncRoot)
            {
                if (ReferenceEquals(calendarsHub, _calendarsHub))
                    _calendarsHub = null;
            }
        }
    }
}
