using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex;

namespace Storm.Ui
{
    /// <summary>
    /// The step of <see cref="IntradayCombinedFetcher"/> after the time zones: the times, in UTC, of the intraday bars of
    /// one interval that its symbols have between two times of their own zone, each time once and in order.
    /// </summary>
    internal class IntradayDatesFetcher : GenericBarrier<Tuple<string, TimeZoneInfo>, DateTime>
    {
        private readonly IGetIntradayQueryProvider _queryProvider;
        private readonly DateTime _startDateTime;
        private readonly DateTime _stopDateTime;
        private readonly int _minutes;

        public IntradayDatesFetcher(AsyncServerConnection connection, DateTime startDateTime, DateTime stopDateTime, int minutes)
        {
            _queryProvider = new GetIntradayQueryProvider(connection);
            _startDateTime = startDateTime;
            _stopDateTime = stopDateTime;
            _minutes = minutes;
        }

        public override void Start() => _ = FetchAsync();

        private async Task FetchAsync()
        {
            try
            {
                // Two days more on each side: the bars are asked for in UTC dates, the window is the symbol's own
                var requestStart = _startDateTime.AddDays(-2);
                var requestStop = _stopDateTime.AddDays(2);
                var dates = new SortedSet<DateTime>();
                foreach (var (symbol, timeZone) in Sources.ToList())
                {
                    var query = _queryProvider.Get(symbol, null, _minutes, MissingBarOptions.DatesOnly,
                        new Date(requestStart), new Date(requestStop),
                        new TimeOfDay(requestStart.Hour, requestStart.Minute, requestStart.Second, 0),
                        new TimeOfDay(requestStop.Hour, requestStop.Minute, requestStop.Second, 0));
                    foreach (var time in await query.AsTask())
                    {
                        var local = TimeZoneInfo.ConvertTimeFromUtc(time, timeZone ?? TimeZoneInfo.Local);
                        if (local >= _startDateTime && local <= _stopDateTime)
                            dates.Add(time);
                    }
                }

                Results = dates;
                _status = SynchronizationStatus.Complete;
            }
            catch (Exception ex)
            {
                _status = SynchronizationStatus.Error;
                _errorMessage = ex.Message;
                FireErrorMessagePropertyChange();
            }

            FireStatusPropertyChange();
        }
    }
}
