/*
 * A chunk that downloads a bar query once, keeps only dated bars on or after its Begin date, then
 * releases the query and signals a reset. Until the download completes, Count is 0. Afterwards the
 * kept bars are served by index in the order the query returned them, and the chunk always reports
 * itself as current.
 */
using System;
using System.Collections.Generic;
using Ellevo.Data;
using Ellevo.Connectivity.IpcClient;
using System.Linq;

namespace Storm
{
    internal class LeadLagLiveChunk : NonLiveHistoryChunkBase<HistoryBar>, ILiveChunk<HistoryBar>
    {
        #region ILiveChunk<HistoryBar>

        public event Action<IHistoryChunk<HistoryBar>, DateTime?> BarChanged;

        #endregion // ILiveChunk<HistoryBar>

        public LeadLagLiveChunk(IAsyncQueryResult<HistoryBar> query, Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> dataConverter, IChunkData<HistoryBar> data) 
            : base( query, dataConverter, data)
        {
        }

        protected override void OnResultResponseReceived(IAsyncQueryResult<HistoryBar> result)
        {
            // Responses that arrive before the download is Complete are ignored, so the chunk
            // stays unready.
            if (_result.DownloadStatus == Ellevo.Connectivity.IpcClient.DownloadStatus.Complete)
            {
                // We don't want to include the lead bar history bar, which is being added 
                // for calculation purposes only.

                var leadLagBars = _result.Where(bar => bar.TradeDate.HasValue && bar.TradeDate.Value.Date >= this.Begin.Date);
                // Counting first sizes the arrays exactly: with 5 dated bars of which 2 fall
                // before Begin, both arrays get 3 entries; bars without a TradeDate are never
                // kept.
                int numOfBars = leadLagBars.Count();
                _collection = new HistoryBar[numOfBars];

                // Helper container. Just keeps the daily bars that were received in the query.
                _dailyBars = new HistoryBar[numOfBars];

                int i = 0;
                foreach (var bar in _result)
                {
                    if (bar.TradeDate.HasValue)
                    {
                        // The length check keeps the second pass within the counted size.
                        if ((bar.TradeDate.Value.Date >= this.Begin.Date) && (i < _collection.Length))
                        {
                            _collection[i] = bar;
                            _dailyBars[i] = bar;

                            ++i;
                        }
                    }
                }

                // First and last stay null when no bar qualifies.
                _firstDailyBar = numOfBars == 0 ? (HistoryBar?)null : _collection[0];
                _lastDailyBar = numOfBars == 0 ? (HistoryBar?)null : _collection[numOfBars - 1];

                // Unsubscribing before disposing stops further calls to this handler; nulling
                // _result lets Dispose skip the already released query.
                _result.ResponseReceived -= OnResultResponseReceived;
                _result.Dispose();
                _result = null;
                _isReady = true;
                FireStorageChange(StorageChangeType.Reset);
            }
        }

        public override int Count => _collection == null ? 0 : _collection.Length;

        public override HistoryBar this[int index] => _collection[index];

        public override void Dispose()
        {
            if (_result != null)
            {
                _result.ResponseReceived -= OnResultResponseReceived;
                _result.Dispose();
                _result = null;
            }
        }

        public override bool Current => true;

        public override bool FixAggregatedData => false;

        bool IsFromBegin(HistoryBar bar)
        {
            return bar.TradeDate.HasValue ? (bar.TradeDate.Value.Date >= this.Begin.Date) : false;
        }
    }
}
