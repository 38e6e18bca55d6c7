using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    public partial class HistoricCountedQuote
    {
        /// <summary>
        /// The daily bar of <paramref name="symbol"/> on <paramref name="date"/>, asked of the server once.
        /// </summary>
        public HistoricCountedQuote(AsyncServerConnection connection, string symbol, Date date, Action onReleased, ReleasingCallback onReleasing)
            : base(onReleased, onReleasing)
        {
            var day = date.AsDateTime;
            _query = QueryGenerators.GetDaily(connection).Async
                .Where(row => row.PriceSymbol == symbol && row.ChartStartDate == date && row.ChartStopDate == date)
                .Select(row => new HistoricData(day)
                {
                    PriceSymbol = row.PriceSymbol,
                    DisplayDate = row.DisplayDate,
                    Open = row.Open,
                    High = row.High,
                    Low = row.Low,
                    Close = row.Close,
                    Volume = row.Volume,
                    OpenInterest = row.OpenInterest
                });
            _query.PropertyChanged += OnQueryPropertyChanged;
            _query.ResponseReceived += OnQueryResponseReceived;
        }
    }
}
