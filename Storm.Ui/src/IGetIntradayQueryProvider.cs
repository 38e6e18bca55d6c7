using System;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm.Ui
{
    /// <summary>
    /// Gives the query of a symbol's intraday bar times over a chart window.
    /// </summary>
    public interface IGetIntradayQueryProvider
    {
        IAsyncQueryResult<DateTime> Get(string symbol,
                                        ISOParams isoParams,
                                        int? minutes,
                                        MissingBarOptions missingBarOptions,
                                        QuadeRex.Date? chartStartDate,
                                        QuadeRex.Date? chartStopDate,
                                        QuadeRex.TimeOfDay? chartStartTime,
                                        QuadeRex.TimeOfDay? chartStopTime);
    }
}
