using System;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;

namespace Storm.Ui
{
    /// <summary>
    /// Asks the server for the times of a symbol's intraday bars (of the given interval, in the given chart window,
    /// under its ISO parameters), in UTC; each call is a new query.
    /// </summary>
    public class GetIntradayQueryProvider : IGetIntradayQueryProvider
    {
        private readonly AsyncServerConnection _connection;

        public GetIntradayQueryProvider(AsyncServerConnection connection)
        {
            _connection = connection;
        }

        public GetIntradayQueryProvider(ConnectionSet connections)
            : this(connections.IpcConnection)
        {
        }

        public IAsyncQueryResult<DateTime> Get(string symbol,
                                               ISOParams isoParams,
                                               int? minutes,
                                               MissingBarOptions missingBarOptions,
                                               QuadeRex.Date? chartStartDate,
                                               QuadeRex.Date? chartStopDate,
                                               QuadeRex.TimeOfDay? chartStartTime,
                                               QuadeRex.TimeOfDay? chartStopTime)
        {
            var query = _connection.GetIntraday().Async
                                   .Where(row => row.PriceSymbol == symbol
                                              && row.IntradayBarInterval == minutes
                                              && row.ChartStartDate == chartStartDate
                                              && row.ChartStopDate == chartStopDate
                                              && row.ChartStartTime == chartStartTime
                                              && row.ChartStopTime == chartStopTime);
            if (isoParams != null)
                query = query.Where(isoParams.IsoAwareQueryCondition());
            if (missingBarOptions == MissingBarOptions.PricesOnly)
                query = query.Where(row => row.Close != null);

            return query.Where(row => row.TradeDateTimeUtc != null)
                        .Select(row => row.TradeDateTimeUtc.Value);
        }
    }
}
