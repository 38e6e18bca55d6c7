using System;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    public partial class StaticIntradayTimeSeries
    {
        /// <summary>
        /// An intraday bar of the symbol's query: its time (UTC, as the other intraday series key their bars) and prices.
        /// </summary>
        private static Expression<Func<KnownFields, IntradayBar>> BarSelector(SymbolData symbolData) =>
            row => new IntradayBar
            {
                TradeDate = row.TradeDateTimeUtc,
                Open = row.Open,
                High = row.High,
                Low = row.Low,
                Close = row.Close,
                Volume = row.Volume
            };
    }
}
