/*
 * Abstract base for a chunk of daily bar history that covers Begin up to an optional End; derived
 * classes supply the count, indexing, gap filling and disposal. The end-of-data state is settled
 * lazily: CheckEOD starts one asynchronous check query through the chunk data. Its response
 * handler records whether any bar earlier than Begin exists, marks the chunk ready and raises
 * StorageChanged with the change type saved when the query began. Static helpers build synthetic
 * bars for gaps, either by stepping each field from the previous bar toward the next, counting
 * every day or only weekdays, or by averaging the two bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;

namespace Storm
{
    internal abstract class BaseHistoryChunk<T>
        : IHistoryChunk<T>
        where T : struct, IStandardDailyBar
    {
        /// <summary>
        /// Raised through FireStorageChange, with this chunk as the sender.
        /// </summary>
        public event Action<IHistoryChunk<T>, StorageChangeType> StorageChanged;

        /// <summary>
        /// A null End means the range is open to the present, which ToString prints as
        /// "&lt;now&gt;".
        /// </summary>
        public DateTime Begin { get { return _chunkData.Begin; } }
        public DateTime? End { get { return _chunkData.End; } }

        /// <summary>
        /// Set true by the check response handler; being protected, derived classes may also set
        /// it.
        /// </summary>
        protected bool _isReady;
        
        private IChunkData<T> _chunkData;
        /// <summary>
        /// Trade date of the last bar, in list order, that the check found before Begin; null when
        /// none was found.
        /// </summary>
        private DateTime? _eodCheckResult;
        /// <summary>
        /// Null until a check response arrives; true means the check found no bar earlier than
        /// Begin.
        /// </summary>
        private bool? _isEod;
        /// <summary>
        /// Non-null while a check is pending, which stops CheckEOD from starting a second query.
        /// </summary>
        private IAsyncQueryResult<T> _lastChunkCheckQuery;
        /// <summary>
        /// Change type from the call that started the pending query, forwarded when the response
        /// arrives.
        /// </summary>
        private StorageChangeType _lastChunkCheckChangeType;

        public BaseHistoryChunk(IChunkData<T> chunkData)
        {
            _chunkData = chunkData;
        }

        public bool IsReady { get { return _isReady; } }

        public abstract int Count { get; }

        public override string ToString()
        {
            return string.Format("{0} - {1} Count: {2} Current: {3} EOD: {4} Ready: {5}", Begin.ToString("G"), End.HasValue ? End.Value.ToString("G") : "<now>", Count, Current, EOD, IsReady);
        }

        public abstract T this[int index] { get; }

        protected void FireStorageChange(StorageChangeType changeType)
        {
            if (StorageChanged != null)
            {
                StorageChanged(this, changeType);
            }
        }

        public bool IsEmpty
        {
            get
            {
                // A single bar with no trade date counts as empty, just like zero bars.
                return Count == 0 || (Count == 1 && !this[0].TradeDate.HasValue);
            }
        }

        public bool? EOD
        {
            get
            {
                return _isEod;
            }
        }

        protected void CheckEOD(StorageChangeType changeType)
        {
            // Once the state is known, the caller's change is reported at once with no new query.
            if (_isEod.HasValue)
            {
                FireStorageChange(changeType);
                return;
            }

            // While a query is pending, later calls return without firing, so only the first
            // caller's change type is reported.
            if (_lastChunkCheckQuery != null)
            {
                return;
            }

            _lastChunkCheckChangeType = changeType;

            _lastChunkCheckQuery = _chunkData.MakeCheckQuery();
            _lastChunkCheckQuery.ResponseReceived += OnCheckEodResponseReceived;
        }

        private void OnCheckEodResponseReceived(IAsyncQueryResult<T> response)
        {
            // Unsubscribing first keeps this handler from running again for the same query.
            _lastChunkCheckQuery.ResponseReceived -= OnCheckEodResponseReceived;

            // Bars are copied to a list before the query is disposed, and the field is cleared so
            // the pending guard in CheckEOD no longer applies.
            var bars = _lastChunkCheckQuery.ToList();
            _lastChunkCheckQuery.Dispose();
            _lastChunkCheckQuery = null;

            _eodCheckResult = null;
            // Scans from the end for a dated bar before Begin. Example: bars dated 6, 7 and 12
            // March with Begin on 10 March give 7 March, so EOD becomes false.
            for (var index = bars.Count - 1; index >= 0; --index)
            {
                if (bars[index].TradeDate.HasValue && bars[index].TradeDate.Value < Begin)
                {
                    _eodCheckResult = bars[index].TradeDate.Value;
                    break;
                }
            }

            _isEod = _eodCheckResult == null;
            _isReady = true;

            FireStorageChange(_lastChunkCheckChangeType);
        }

        public DateTime? GetEODCheckResult()
        {
            return _eodCheckResult;
        }
        
        public abstract bool Current { get; }

        public abstract void Dispose();
        
        /// <summary>
        /// Copies prevBar and sets its date to midnight of currentTradeDate; prevBar must hold a
        /// value, or Value throws.
        /// </summary>
        internal static T MakeNewHistoryBar(T? prevBar, DateTime currentTradeDate)
        {
            var ret = prevBar.Value;
            ret.TradeDate = new DateTime(currentTradeDate.Year, currentTradeDate.Month, currentTradeDate.Day);
            return ret;
        }

        public abstract IEnumerable<T> FillUsePrevious(IHistoryChunk<T> previous, IEnumerable<T> lastBars, DateTime lastDate);

        public abstract IEnumerable<T> FillUseNext(IHistoryChunk<T> next, IEnumerable<T> lastBars);
        public abstract IEnumerable<T> FillInterpolate(IHistoryChunk<T> previous, IHistoryChunk<T> next, IEnumerable<T> lastBars, DateTime lastDate);

        /// <summary>
        /// Steps each field by an equal share of the gap across daysCount + 1 intervals. Example:
        /// Close 10 and 16 with daysCount 2 give a delta of 2, so the bars close at 12 and 14. A
        /// missing field counts as 0 in the delta, but a null field on the previous bar stays null.
        /// Weight is copied, and previousBar must have a trade date.
        /// </summary>
        internal static IEnumerable<T> InterpolateBarsWithWeekends(T previousBar, T nextBar, int daysCount)
        {
            var openDelta  = ((nextBar.Open  ?? 0) - (previousBar.Open  ?? 0)) / (daysCount + 1);
            var closeDelta = ((nextBar.Close ?? 0) - (previousBar.Close ?? 0)) / (daysCount + 1);
            
            var highDelta  = ((nextBar.High  ?? 0) - (previousBar.High  ?? 0)) / (daysCount + 1);
            var lowDelta   = ((nextBar.Low   ?? 0) - (previousBar.Low   ?? 0)) / (daysCount + 1);

            var oiDelta     = ((nextBar.OpenInterest ?? 0) - (previousBar.OpenInterest ?? 0)) / (daysCount + 1);
            var volumeDelta = ((nextBar.Volume       ?? 0) - (previousBar.Volume       ?? 0)) / (daysCount + 1);

            var prev = previousBar;
            var tradeDate = previousBar.TradeDate.Value.AddDays(1);
            for (var dayAfter = 0; dayAfter < daysCount; ++dayAfter)
            {
                var nT = new T();
                nT.Close = prev.Close + closeDelta;
                nT.Open = prev.Open + openDelta;
                nT.High = prev.High + highDelta;
                nT.Low = prev.Low + lowDelta;
                nT.OpenInterest = prev.OpenInterest + oiDelta;
                nT.Volume = prev.Volume + volumeDelta;
                nT.TradeDate = tradeDate;
                nT.Weight = prev.Weight;
                
                yield return nT;
                prev = nT;

                tradeDate = tradeDate.AddDays(1);
            }
        }

        /// <summary>
        /// First pass counts the days for which IsWeekday is true, and that count sets the divisor.
        /// Example: previous bar on a Friday, daysCount 3, Close 10 and 14: one weekday gives a
        /// divisor of 2, so only Monday is yielded, at 12.
        /// </summary>
        internal static IEnumerable<T> InterpolateBarsSkipWeekends(T previousBar, T nextBar, int daysCount)
        {
            var tradeDate = previousBar.TradeDate.Value.AddDays(1);
            var tradedDaysCount = 0;
            for (var dayAfter = 0; dayAfter < daysCount; ++dayAfter)
            {
                if (tradeDate.IsWeekday())
                ++tradedDaysCount;

                tradeDate = tradeDate.AddDays(1);
            }

            var openDelta = ((nextBar.Open ?? 0) - (previousBar.Open ?? 0)) / (tradedDaysCount + 1);
            var closeDelta= ((nextBar.Close ?? 0) - (previousBar.Close ?? 0)) / (tradedDaysCount + 1);

            var highDelta = ((nextBar.High ?? 0) - (previousBar.High ?? 0)) / (tradedDaysCount + 1);
            var lowDelta = ((nextBar.Low ?? 0) - (previousBar.Low ?? 0)) / (tradedDaysCount + 1);

            var oiDelta   = ((nextBar.OpenInterest ?? 0) - (previousBar.OpenInterest ?? 0)) / (tradedDaysCount + 1);
            var volumeDelta = ((nextBar.Volume ?? 0) - (previousBar.Volume ?? 0)) / (tradedDaysCount + 1);

            var prev = previousBar;
            tradeDate = previousBar.TradeDate.Value.AddDays(1);
            // Second pass walks the same days again, yields bars only on weekdays and advances the
            // date on every day.
            for (var dayAfter = 0; dayAfter < daysCount; ++dayAfter)
            {
                if (tradeDate.IsWeekday())
                {
                    var nT = new T();
                    nT.Close = TryInc(prev.Close, closeDelta);
                    nT.Open = TryInc(prev.Open, openDelta);
                    nT.High = TryInc(prev.High, highDelta);
                    nT.Low = TryInc(prev.Low, lowDelta);
                    nT.OpenInterest = TryInc(prev.OpenInterest, oiDelta);
                    nT.Volume = TryInc(prev.Volume, volumeDelta);
                    nT.Weight = prev.Weight;
                    nT.TradeDate = tradeDate;

                    yield return nT;
                    prev = nT;
                }

                tradeDate = tradeDate.AddDays(1);
            }
        }

        /// <summary>
        /// Keeps null fields null instead of treating them as zero.
        /// </summary>
        private static double? TryInc(double? value, double step)
        {
            return value.HasValue ? value.Value + step : (double?)null;
        }

        private static long? TryInc(long? value, double step)
        {
            // The cast truncates toward zero, so fractional steps may be lost on each generated
            // bar.
            return value.HasValue ? (long)(value.Value + step) : (long?)null;
        }

        /// <summary>
        /// Returns the mean when both values are present, otherwise whichever one is set, or null
        /// when neither is.
        /// </summary>
        internal static double? Average(double? x, double? y)
        {
            if (x.HasValue && y.HasValue)
            {
                return (x.Value + y.Value) / 2;
            }
            return x ?? y;
        }

        internal static long? Average(long? x, long? y)
        {
            if (x.HasValue && y.HasValue)
            {
                // Integer division truncates, so 3 and 4 average to 3.
                return (x.Value + y.Value) / 2;
            }
            return x ?? y;
        }

        /// <summary>
        /// Every generated bar gets the same averaged values, and only the dates differ. Weight is
        /// not assigned, so it keeps its default.
        /// </summary>
        internal static IEnumerable<T> InterpolateTradedDaysBars(T previousBar, T nextBar, int daysCount)
        {
            var tradeDate = previousBar.TradeDate.Value.AddDays(1);
            for (var dayAfter = 0; dayAfter < daysCount; ++dayAfter)
            {
                var nT = new T();
                nT.Close = Average(previousBar.Close, nextBar.Close);
                nT.Open  = Average(previousBar.Open, nextBar.Open);
                nT.High  = Average(previousBar.High, nextBar.High);
                nT.Low   = Average(previousBar.Low, nextBar.Low);
                nT.OpenInterest = Average(previousBar.OpenInterest, nextBar.OpenInterest);
                nT.Volume = Average(previousBar.Volume, nextBar.Volume);

                nT.TradeDate = tradeDate;

                yield return nT;

                tradeDate = tradeDate.AddDays(1);
            }
        }

        public abstract IEnumerable<T> FillInterpolateTradedDays(IHistoryChunk<T> previous, IHistoryChunk<T> next, IEnumerable<T> lastBars, DateTime lastDate);
        public abstract IEnumerable<T> FillInterpolateSkipWeekends(IHistoryChunk<T> previous, IHistoryChunk<T> next, IEnumerable<T> lastBars, DateTime lastDate);

        public abstract void SetFirstBar(T? bar);
        public abstract void SetLastBar(T? bar);

        public T? FirstDailyBar { get { return _firstDailyBar; } }
        public T? LastDailyBar { get { return _lastDailyBar; } }

        /// <summary>
        /// Compares calendar dates only, so the time of day is ignored. A bar without a trade date
        /// is out of range, and a null End puts no upper limit on the range.
        /// </summary>
        protected bool IsDailyBarWithinRange(T bar)
        {
            return bar.TradeDate.HasValue && 
                   bar.TradeDate.Value.Date >= Begin.Date &&
                   (End == null || (bar.TradeDate.Value.Date <= End.Value.Date));
        }

        /// <summary>
        /// Exposed read-only through FirstDailyBar and LastDailyBar; derived classes assign them.
        /// </summary>
        protected T? _firstDailyBar;
        protected T? _lastDailyBar;

        public abstract bool FixAggregatedData { get; }
    }
}
