/*
 * A history chunk filled once from an asynchronous query. When the download completes, it copies
 * the bars dated on or after the chunk's Begin day, releases the query, marks itself ready and
 * raises a Reset storage change so listeners rebuild from scratch. Until then Count is zero. All
 * gap-filling methods return no bars, so only the bars actually received are ever exposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm
{
    class ContractsMonthlyLiveChunk : BaseHistoryChunk<HistoryBar>, ILiveChunk<HistoryBar>
    {
        /// <summary>
        /// Held only until the download finishes; it is null afterwards, which Dispose checks.
        /// </summary>
        private AsyncQueryResult<HistoryBar> _result;

        private HistoryBar[] _collection;

        public ContractsMonthlyLiveChunk(AsyncQueryResult<HistoryBar> query, IChunkData<HistoryBar> data)
            : base(data)
        {
            _result = query;
            _result.ResponseReceived += OnResponseReceived;
        }

        private void OnResponseReceived(IAsyncQueryResult<HistoryBar> result)
        {
            // Partial responses are ignored; bars are only read once the status is Done.
            if (_result.DownloadStatus == DownloadStatus.Done)
            {
                // Counting first sizes the array exactly. Example: five bars, one undated and one
                // before Begin, give an array of three.
                var count = _result.Count(bar => bar.TradeDate.HasValue && bar.TradeDate.Value.Date >= Begin.Date);
                _collection = new HistoryBar[count];
                int index = 0;
                foreach (var bar in _result)
                {
                    if (bar.TradeDate.HasValue)
                    {
                        // The index guard keeps the copy inside the array if the second pass
                        // yields more matching bars than the count did.
                        if (bar.TradeDate.Value.Date >= Begin.Date && index < _collection.Length)
                        {
                            _collection[index++] = bar;
                        }
                    }
                }
                // Unhooking before disposing keeps further callbacks from reaching a released
                // query.
                _result.ResponseReceived -= OnResponseReceived;
                _result.Dispose();
                _result = null;
                // Set before firing, so listeners already see a ready chunk.
                _isReady = true;
                FireStorageChange(StorageChangeType.Reset);
            }
        }

        public override int Count
        {
            get
            {
                if (_collection == null)
                {
                    return 0;
                }
                return _collection.Length;
            }
        }

        /// <summary>
        /// The index must be below Count; before the download finishes Count is 0 and the array is
        /// null.
        /// </summary>
        public override HistoryBar this[int index] => _collection[index];

        public override void Dispose()
        {
            if (_result != null)
            {
                _result.ResponseReceived -= OnResponseReceived;
                _result.Dispose();
                _result = null;
            }
        }

        public override bool Current => true;

        public event Action<IHistoryChunk<HistoryBar>, DateTime?> BarChanged;

        /// <summary>
        /// Returning no bars means no synthetic bars are ever filled around this chunk.
        /// </summary>
        public override IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk<HistoryBar> previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
        {
            return EmptyEnumerable<HistoryBar>.Instance;
        }

        public override IEnumerable<HistoryBar> FillUseNext(IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars)
        {
            return EmptyEnumerable<HistoryBar>.Instance;
        }

        public override IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
        {
            return EmptyEnumerable<HistoryBar>.Instance;
        }

        public override IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
        {
            return EmptyEnumerable<HistoryBar>.Instance;
        }

        public override IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
        {
            return EmptyEnumerable<HistoryBar>.Instance;
        }

        public override void SetFirstBar(HistoryBar? bar)
        {
            // No need to do anything with first bar
        }

        public override void SetLastBar(HistoryBar? bar)
        {
            // No need to do anything with last bar
        }

        public override bool FixAggregatedData => false;
    }
}
