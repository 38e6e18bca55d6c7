/*
 * An abstract base for one history chunk spanning Begin to End, where a null End means the chunk
 * runs up to now. Subclasses own the bar storage and the fill strategies. This base tracks
 * readiness and end-of-data through a single asynchronous check query. CheckEOD starts that query.
 * The response handler looks for any bar dated before Begin, records the result, marks the chunk
 * ready and raises StorageChanged with the change type saved at request time. Static helpers build
 * synthetic daily bars by copying one bar or by interpolating between two bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;


namespace Storm
{
    abstract class BaseHistoryChunk : IHistoryChunk
    {
        /// <summary>
        /// Raised only through FireStorageChange, which passes this chunk and the change type to
        /// subscribers.
        /// </summary>
        public event Action<IHistoryChunk, StorageChangeType> StorageChanged;
        
        /// <summary>
        /// In this class it is set true only when the end-of-data check response arrives;
        /// subclasses may also set it.
        /// </summary>
        protected bool _isReady;

        public DateTime Begin
        {
            get
            {
                return _chunkData.Begin;
            }
        }


        public DateTime? End
        {
            get
            {
                return _chunkData.End;
            }
        }


        public BaseHistoryChunk(IChunkData chunkData)
        {
            _chunkData = chunkData;
        }


        public bool IsReady
        {
            get
            {
                return _isReady;
            }
        }


        public override string ToString()
        {
            // A null End prints as "<now>", and a null EOD means the check has not completed yet.
            return string.Format("{0} - {1} Count: {2} Current: {3} EOD: {4} Ready: {5}", Begin.ToString("G"), (End.HasValue ? End.Value.ToString("G") : "<now>"), Count, Current, EOD, IsReady);
        }


        protected void FireStorageChange(StorageChangeType changeType)
        {
            StorageChanged.Fire<IHistoryChunk, StorageChangeType>(this, changeType);
        }

        
        public abstract int Count { get; }
        public abstract HistoryBar this[int index] { get; }

        public abstract void Dispose();

        public bool IsEmpty
        {
            get 
            {
                // A chunk counts as empty when it has no bars, or when its only bar has no trade
                // date.
                if (Count == 0)
                    return true;
                if (Count == 1)
                {
                    if (!this[0].TradeDate.HasValue)
                        return true;
                }
                return false;
            }
        }

        public abstract bool Current { get; }

        public bool? EOD
        {
            get
            {
                return _isEod;
            }
        }

        private IChunkData _chunkData;
        private DateTime? _eodCheckResult;
        /// <summary>
        /// Null until the check completes. Once set, later CheckEOD calls raise the event at once
        /// and never query again.
        /// </summary>
        private bool? _isEod;
        /// <summary>
        /// Non-null while a check is pending, which blocks a second query from starting.
        /// </summary>
        private AsyncQueryResult<HistoryBar> _lastChunkCheckQuery;
        /// <summary>
        /// Holds the change type of the call that started the pending query. Calls made while it is
        /// pending are dropped, not queued.
        /// </summary>
        private StorageChangeType _lastChunkCheckChangeType;

        protected void CheckEOD(StorageChangeType changeType)
        {
            if (_isEod.HasValue)
            {
                FireStorageChange(changeType);
                return;
            }

            // A request made during a pending check neither fires the event nor replaces the saved
            // change type.
            if (_lastChunkCheckQuery != null)
                return;

            _lastChunkCheckChangeType = changeType;
            _lastChunkCheckQuery = _chunkData.MakeCheckQuery();
            _lastChunkCheckQuery.ResponseReceived += OnCheckEodResponseReceived;
        }


        private void OnCheckEodResponseReceived(IAsyncQueryResult<HistoryBar> response)
        {
            // Unsubscribes and clears the pending query before the result is used, so the query is
            // released exactly once.
            _lastChunkCheckQuery.ResponseReceived -= OnCheckEodResponseReceived;
            List<HistoryBar> bars = _lastChunkCheckQuery.ToList();
            _lastChunkCheckQuery.Dispose();
            _lastChunkCheckQuery = null;

            _eodCheckResult = null;
            // Scans from the last bar backwards and keeps the first dated bar before Begin. For
            // example, with Begin on the 10th and bars dated the 6th, 7th and 10th, the result is
            // the 7th and EOD is false.
            for (int i=bars.Count-1; i>=0; i--)
            {
                if (bars[i].TradeDate.HasValue && bars[i].TradeDate.Value < Begin)
                {
                    _eodCheckResult = bars[i].TradeDate.Value;
                    break;
                }
            }

            // EOD is true only when no earlier dated bar came back, meaning no earlier trading day
            // exists.
            _isEod = !_eodCheckResult.HasValue;
            _isReady = true;

            FireStorageChange(_lastChunkCheckChangeType);
        }


        /// <summary>
        /// Returns null both before the check finishes and when the chunk is the end of the data.
        /// </summary>
        public DateTime? GetEODCheckResult()
        {
            return _eodCheckResult;
        }


        public abstract IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate);
        public abstract IEnumerable<HistoryBar> FillUseNext(IHistoryChunk next, IEnumerable<HistoryBar> lastBars);
        public abstract IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars);
        public abstract IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars);
        public abstract IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars);

        /// <summary>
        /// prevBar must have a value, or reading Value throws InvalidOperationException. The new
        /// date keeps only year, month and day, which drops any time of day.
        /// </summary>
        internal static HistoryBar MakeNewHistoryBar(HistoryBar? prevBar, DateTime currentTradeDate)
        {
            return new HistoryBar()
            {
                Volume = prevBar.Value.Volume,
                High = prevBar.Value.High,
                Low = prevBar.Value.Low,
                Close = prevBar.Value.Close,
                Open = prevBar.Value.Open,
                OpenInterest = prevBar.Value.OpenInterest,
                Weight = prevBar.Value.Weight,
                TradeDate = new DateTime(currentTradeDate.Year, currentTradeDate.Month, currentTradeDate.Day)
            };
        }


        internal static IEnumerable<HistoryBar> InterpolateBarsWithWeekends(HistoryBar previousBar, HistoryBar nextBar, int daysCount)
        {
            HistoryBar prevBar = previousBar;

            // The step divides the gap by daysCount + 1, so the new bars sit evenly between the
            // two ends. For example, closes of 10 and 16 with daysCount 2 give a step of 2 and
            // bars at 12 and 14. A null end counts as 0 in the step, but a null field on prevBar
            // stays null in every generated bar.
            double closeDif = ((nextBar.Close ?? 0) - (prevBar.Close ?? 0)) / (daysCount + 1);
            double openDif = ((nextBar.Open ?? 0) - (prevBar.Open ?? 0)) / (daysCount + 1);
            double highDif = ((nextBar.High ?? 0) - (prevBar.High ?? 0)) / (daysCount + 1);
            double lowDif = ((nextBar.Low ?? 0) - (prevBar.Low ?? 0)) / (daysCount + 1);
            double openInterestDif = ((nextBar.OpenInterest ?? 0) - (prevBar.OpenInterest ?? 0)) / (double)(daysCount + 1);
            double volumeDif = ((nextBar.Volume ?? 0) - (prevBar.Volume ?? 0)) / (double)(daysCount + 1);

            // Dates run over consecutive calendar days starting the day after previousBar, so
            // previousBar must have a TradeDate.
            DateTime tradeDate = previousBar.TradeDate.Value.AddDays(1);
            for (int i = 0; i < daysCount; ++i)
            {
                // Each bar adds the step to the bar generated just before it. OpenInterest and
                // Volume are cast to long, which truncates toward zero.
                HistoryBar bar = new HistoryBar()
                {
                    Close = prevBar.Close + closeDif,
                    Open = prevBar.Open + openDif,
                    High = prevBar.High + highDif,
                    Low = prevBar.Low + lowDif,
                    OpenInterest = (long?)(prevBar.OpenInterest + openInterestDif),
                    Volume = (long?)(prevBar.Volume + volumeDif),
                    TradeDate = tradeDate,
                    Weight = prevBar.Weight
                };

                prevBar = bar;

                yield return bar;

                tradeDate = tradeDate.AddDays(1);
            }
        }


        internal static IEnumerable<HistoryBar> InterpolateBarsSkipWeekends(HistoryBar previousBar, HistoryBar nextBar, int daysCount)
        {
            HistoryBar prevBar = previousBar;

            DateTime tradeDate = previousBar.TradeDate.Value.AddDays(1);
            // The first pass counts only the weekdays in the gap, so the step is spread over the
            // bars actually produced. For example, a Thursday bar with daysCount 4 covers Friday
            // through Monday, which gives 2 weekdays and a step of diff / 3.
            int weekdayCount = 0;
            for (int i = 0; i < daysCount; ++i)
            {
                if (DateUtils.IsWeekday(tradeDate))
                    ++weekdayCount;
                tradeDate = tradeDate.AddDays(1);
            }


            double closeDif = ((nextBar.Close ?? 0) - (prevBar.Close ?? 0)) / (weekdayCount + 1);
            double openDif = ((nextBar.Open ?? 0) - (prevBar.Open ?? 0)) / (weekdayCount + 1);
            double highDif = ((nextBar.High ?? 0) - (prevBar.High ?? 0)) / (weekdayCount + 1);
            double lowDif = ((nextBar.Low ?? 0) - (prevBar.Low ?? 0)) / (weekdayCount + 1);
            double openInterestDif = ((nextBar.OpenInterest ?? 0) - (prevBar.OpenInterest ?? 0)) / (double)(weekdayCount + 1);
            double volumeDif = ((nextBar.Volume ?? 0) - (prevBar.Volume ?? 0)) / (double)(weekdayCount + 1);

            // Rewinds the date so the second pass walks the same calendar days again.
            tradeDate = previousBar.TradeDate.Value.AddDays(1);
            for (int i = 0; i < daysCount; ++i)
            {
                if (DateUtils.IsWeekday(tradeDate))
                {
                    // Weekend days yield no bar but still advance the date. Weight is copied from
                    // the original previous bar.
                    HistoryBar bar = new HistoryBar()
                    {
                        Close = prevBar.Close + closeDif,
                        Open = prevBar.Open + openDif,
                        High = prevBar.High + highDif,
                        Low = prevBar.Low + lowDif,
                        OpenInterest = (long?)(prevBar.OpenInterest + openInterestDif),
                        Volume = (long?)(prevBar.Volume + volumeDif),
                        Weight = previousBar.Weight
                    };
                    bar.TradeDate = tradeDate;

                    prevBar = bar;

                    yield return bar;
                }

                tradeDate = tradeDate.AddDays(1);
            }
        }


        internal static double? Average(double? x, double? y)
        {
            // When only one value is present it is returned unchanged. When both are null the
            // result is null.
            if (x.HasValue && y.HasValue)
                return (x.Value + y.Value) / 2;
            return x ?? y;
        }


        internal static long? Average(long? x, long? y)
        {
            // Integer division truncates, so 3 and 4 average to 3.
            if (x.HasValue && y.HasValue)
                return (x.Value + y.Value) / 2;
            return x ?? y;
        }


        /// <summary>
        /// Every generated bar gets the same midpoint values rather than a ramp between the ends.
        /// Weight is left unset.
        /// </summary>
        internal static IEnumerable<HistoryBar> InterpolateTradedDaysBars(HistoryBar previousBar, HistoryBar nextBar, int daysCount)
        {
            DateTime tradeDate = previousBar.TradeDate.Value.AddDays(1);
            for (int i = 0; i < daysCount; ++i)
            {
                HistoryBar bar = new HistoryBar()
                {
                    Close = Average(previousBar.Close, nextBar.Close),
                    Open = Average(previousBar.Open, nextBar.Open),
                    High = Average(previousBar.High, nextBar.High),
                    Low = Average(previousBar.Low, nextBar.Low),
                    OpenInterest = Average(previousBar.OpenInterest, nextBar.OpenInterest),
                    Volume = Average(previousBar.Volume, nextBar.Volume),
                    TradeDate = tradeDate
                };

                yield return bar;

                tradeDate = tradeDate.AddDays(1);
            }
        }


        public abstract void SetFirstBar(HistoryBar? bar);

        public abstract void SetLastBar(HistoryBar? bar);

        public abstract bool FixAggregatedData { get; }

        /// <summary>
        /// Backed by protected fields that only subclasses assign in the shown code.
        /// </summary>
        public HistoryBar? FirstDailyBar
        {
            get { return _firstDailyBar; }
        }

        public HistoryBar? LastDailyBar
        {
            get { return _lastDailyBar; }
        }


        protected bool IsDailyBarValid(HistoryBar bar)
        {
            if (bar.TradeDate.HasValue)
            {
                // Compares dates only and includes both ends. With a null End, any bar dated on or
                // after Begin is valid.
                if (bar.TradeDate.Value.Date >= Begin.Date && (!End.HasValue || bar.TradeDate.Value.Date <= End.Value.Date))
                    return true;
            }
            return false;
        }


        protected HistoryBar? _firstDailyBar;
        protected HistoryBar? _lastDailyBar;
    }
}
