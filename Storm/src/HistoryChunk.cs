/*
 * Holds one span of daily bars that arrives from an asynchronous query and later rebuilds it
 * against neighbouring chunks. When the response arrives, the raw bars and a processed copy are
 * stored, and the chunk becomes ready only if the processed copy is non-empty. The Fill methods
 * return nothing until the chunk is ready. They walk the span one calendar day at a time and fill
 * gaps either by carrying a neighbour's bar forward or backward or by interpolating between bars.
 * They store the reprocessed collection and return up to seven edge daily bars for the caller to
 * pass on as lastBars to the next chunk's Fill call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm
{
    abstract class NonLiveHistoryChunkBase<T> : BaseHistoryChunk<T> where T : struct, IStandardDailyBar
    {
        /// <summary>
        /// Query being awaited; the concrete class sets it to null once the response is handled or
        /// the chunk is disposed.
        /// </summary>
        protected IAsyncQueryResult<T> _result;
        /// <summary>
        /// Processed bars served by Count, the indexer and SetFirstBar/SetLastBar; the Fill methods
        /// replace it.
        /// </summary>
        protected T[] _collection;
        /// <summary>
        /// Raw bars exactly as the query returned them, used as the source for every fill.
        /// </summary>
        protected T[] _dailyBars;
        /// <summary>
        /// Transform applied to the filled bar list to produce _collection.
        /// </summary>
        protected Func<IEnumerable<T>, IEnumerable<T>> _collectionProcessor;

        protected abstract void OnResultResponseReceived(IAsyncQueryResult<T> result);

        public NonLiveHistoryChunkBase(IAsyncQueryResult<T> query, Func<IEnumerable<T>, IEnumerable<T>> collectionProcessor, IChunkData<T> data)
            : base(data)
        {
            _result = query;
            _result.ResponseReceived += OnResultResponseReceived;
            _collectionProcessor = collectionProcessor;
        }

        /// <summary>
        /// Walks from current toward end in steps of dayChange days, emitting one bar per calendar
        /// day. A day matching the bar at idx adopts that bar; any other day repeats the last
        /// adopted bar, or the seed prevBar, through MakeNewHistoryBar. idx is clamped into the
        /// array, so once it reaches either end it stays there. Days before any bar is known
        /// produce nothing.
        /// </summary>
        IEnumerable<T> FillData(T? prevBar, DateTime current, DateTime dateRounded, DateTime end, int dayChange, int startIndex, Func<DateTime, DateTime, bool> endCondition, IEnumerable<T> lastBars, bool reverseResult = false)
        {
            var result = new List<T>();
            var idx = startIndex;
            do
            {
                if (idx < _dailyBars.Length && idx >= 0)
                    dateRounded = new DateTime(_dailyBars[idx].TradeDate.Value.Year, _dailyBars[idx].TradeDate.Value.Month, _dailyBars[idx].TradeDate.Value.Day);
                if (dateRounded.Equals(current))
                {
                    prevBar = idx < _dailyBars.Length ? _dailyBars[idx] : prevBar;

                    if (prevBar != null)
                        result.Add(MakeNewHistoryBar(prevBar, current));

                    idx += dayChange;
                    if (idx < 0)
                        idx = 0;
                    if (idx >= _dailyBars.Length)
                        idx = _dailyBars.Length - 1;

                    current = current.AddDays(dayChange);
                }
                else
                {
                    if (prevBar != null)
                        result.Add(MakeNewHistoryBar(prevBar, current));
                    current = current.AddDays(dayChange);
                }
            }
            while (endCondition(current, end));

            // Backward walks are reversed into ascending order before merging. Union drops
            // duplicates and keeps first-seen order, so lastBars come before the new bars in both
            // cases.
            if (reverseResult)
            {
                result.Reverse();
                result = result.Union(lastBars).ToList();
            }
            else
            {
                result = lastBars.Union(result).ToList();
            }

            var dailyBars = result.Where(IsDailyBarWithinRange);
            _firstDailyBar = dailyBars.FirstOrNull();
            _lastDailyBar = dailyBars.LastOrNull();

            _collection = _collectionProcessor(result).ToArray();

            // Returns at most seven bars; a negative Skip count returns every bar, so fewer than
            // seven are returned whole.
            return reverseResult ? dailyBars.Take(7) : dailyBars.Skip(dailyBars.Count() - 7);
        }

        /// <summary>
        /// Fills forward from Begin, seeded with the previous chunk's last daily bar. For example,
        /// with Begin Jan 1, End Jan 31 and lastDate Jan 15, the walk covers Jan 1 to Jan 15.
        /// </summary>
        public override IEnumerable<T> FillUsePrevious(IHistoryChunk<T> previous, IEnumerable<T> lastBars, DateTime lastDate)
        {
            if (!IsReady || lastDate < Begin)
                return EmptyEnumerable<T>.Instance;

            var prevBar = previous != null ? previous.LastDailyBar : null;
            var current = Begin;
            // lastDate is the stopping point only if it falls within Begin..End; End falls back to
            // today when unset.
            var end = (Begin <= lastDate && (End ?? DateTime.Today) >= lastDate) ? lastDate : (End ?? DateTime.Today);
            var lastTime = end;
            // When lastDate lies outside the span and the raw data runs past the end, the walk is
            // stretched to the last raw bar's trade date, time of day included.
            if ((Begin > lastDate || (End ?? DateTime.Today) < lastDate) && _dailyBars.Length > 0 && (_dailyBars.Last().TradeDate ?? DateTime.Today) > end)
                lastTime = _dailyBars.Last().TradeDate ?? DateTime.Today;
            int dayChange = 1;
            int startIndex = 0;

            // end goes in as the initial rounded date and lastTime as the loop bound; the loop
            // runs while current is not after lastTime.
            var res = FillData(prevBar, current, end, lastTime, dayChange, startIndex, (x, y) => x.CompareTo(y) <= 0, lastBars);

            if (FixAggregatedData)
                FixLastAggregatedBar(previous);

            return res;
        }

        /// <summary>
        /// Fills backward from the end of the span down to Begin, seeded with the next chunk's
        /// first daily bar, and returns the earliest seven bars in ascending order.
        /// </summary>
        public override IEnumerable<T> FillUseNext(IHistoryChunk<T> next, IEnumerable<T> lastBars)
        {
            if (!IsReady)
                return EmptyEnumerable<T>.Instance;

            var nextBar = next != null ? next.FirstDailyBar : null;
            var end = (End ?? DateTime.Today);
            var current = Begin;
            var lastTime = current;

            // A raw bar dated after End moves the starting day to that bar's date, truncated to
            // midnight so it can equal the stepped dates.
            if (_dailyBars.Length > 0 && (_dailyBars.Last().TradeDate ?? DateTime.Today) > end)
            {
                end = _dailyBars.Last().TradeDate ?? DateTime.Today;
                end = new DateTime(end.Year, end.Month, end.Day);
            }

            const int dayChange = -1;
            var startIndex = _dailyBars.Length - 1 >= 0 ? _dailyBars.Length - 1 : 0;

            var res = FillData(nextBar, end, current, lastTime, dayChange, startIndex, (x, y) => x.CompareTo(y) >= 0, lastBars, true);

            if (FixAggregatedData)
                FixFirstAggregatedBar(next);

            return res;
        }

        /// <summary>
        /// Overwrites the next chunk's first bar with this chunk's processed bar of the same trade
        /// date, when such a bar exists.
        /// </summary>
        void FixFirstAggregatedBar(IHistoryChunk<T> next)
        {
            if (next == null || next.Count == 0)
                return;
            T lastBar = _collection.FirstOrDefault(x => (x.TradeDate ?? DateTime.MinValue).Equals(next[0].TradeDate));
            if (lastBar.TradeDate != null && lastBar.TradeDate.Equals(next[0].TradeDate))
                next.SetFirstBar(lastBar);
        }

        void FixLastAggregatedBar(IHistoryChunk<T> previous)
        {
            // Does nothing unless the previous chunk holds at least two bars.
            if (previous == null || previous.Count < 2)
                return;
            T lastBar = previous[previous.Count - 1];
            T totalBar = _collection.FirstOrDefault(x => (x.TradeDate ?? DateTime.MinValue).Equals(lastBar.TradeDate));
            if (totalBar.TradeDate != null && totalBar.TradeDate.Equals(lastBar.TradeDate))
                previous.SetLastBar(totalBar);
        }

        /// <summary>
        /// Walks every day from Begin to the next chunk's first bar date, or to End or today. Each
        /// time the walk reaches the date of the next raw bar, it emits the generated bars followed
        /// by the raw bar itself. For example, prevBar Jan 3 and a bar on Jan 6 call
        /// interpolationFunction(prev, bar, 3). With no earlier bar, days is zero and the bar is
        /// added alone.
        /// </summary>
        IEnumerable<T> Interpolate(IHistoryChunk<T> previous, IHistoryChunk<T> next, IEnumerable<T> lastBars, Func<T, T, int, IEnumerable<T>> interpolationFunction, DateTime lastDate)
        {
            if (!IsReady)
                return EmptyEnumerable<T>.Instance;

            var nextBar = next != null ? next.FirstDailyBar : null;
            var prevBar = previous != null ? previous.LastDailyBar : null;
            var current = Begin;
            var dates = new List<T>();
            var end = GetEndForInterpolate(nextBar);
            var endOfUsefulChunk = end;
            // The next chunk's first bar is passed to AppendIf, conditioned on its date differing
            // from the last raw bar's, so that the walk can reach it.
            List<T> bars = (!nextBar.HasValue ? _dailyBars.ToList() :
                _dailyBars.AppendIf(nextBar.HasValue && _dailyBars.LastOrNull().HasValue && !nextBar.Value.TradeDate.Equals(_dailyBars.LastOrNull().Value.TradeDate), nextBar.Value)).ToList();
            int counter = 0;
            do
            {
                // end tracks the date of the bar awaited next; once all bars are consumed it keeps
                // the last one's date.
                if (counter < bars.Count)
                    end = new DateTime(bars[counter].TradeDate.Value.Year, bars[counter].TradeDate.Value.Month, bars[counter].TradeDate.Value.Day);
                int days = prevBar.HasValue && prevBar.Value.TradeDate.HasValue ? (current - prevBar.Value.TradeDate.Value).Days : 0;
                if (current.Equals(end) && counter < bars.Count)
                {
                    if (days == 0)
                    {
                        prevBar = bars[counter];
                        dates.Add(bars[counter]);
                    }
                    else
                    {
                        dates.AddRange(interpolationFunction(prevBar.Value, bars[counter], days));
                        prevBar = bars[counter];
                        dates.Add(bars[counter]);
                    }
                    counter++;
                }

                current = current.AddDays(1);
            }
            while (current.CompareTo(endOfUsefulChunk) <= 0);

            // lastBars precede the interpolated bars, and Union removes duplicates.
            dates = lastBars.Union(dates).ToList();

            var dailyBars = dates.Where(IsDailyBarWithinRange);
            _firstDailyBar = dailyBars.FirstOrNull();
            _lastDailyBar = dailyBars.LastOrNull();

            _collection = _collectionProcessor(dates).ToArray();

            if (FixAggregatedData)
                FixLastAggregatedBar(previous);

            return dailyBars.Skip(dailyBars.Count() - 7);
        }

        public override IEnumerable<T> FillInterpolate(IHistoryChunk<T> previous, IHistoryChunk<T> next, IEnumerable<T> lastBars, DateTime lastDate)
        {
            return Interpolate(previous, next, lastBars, InterpolateBarsWithWeekends, lastDate);
        }

        public override IEnumerable<T> FillInterpolateTradedDays(IHistoryChunk<T> previous, IHistoryChunk<T> next, IEnumerable<T> lastBars, DateTime lastDate)
        {
            return Interpolate(previous, next, lastBars, InterpolateTradedDaysBars, lastDate);
        }

        public override IEnumerable<T> FillInterpolateSkipWeekends(IHistoryChunk<T> previous, IHistoryChunk<T> next, IEnumerable<T> lastBars, DateTime lastDate)
        {
            return Interpolate(previous, next, lastBars, InterpolateBarsSkipWeekends, lastDate);
        }

        /// <summary>
        /// Date part of the bar's trade date, or End or today when there is no bar or no date.
        /// </summary>
        DateTime GetEndForInterpolate(T? bar)
        {
            return bar != null && bar.Value.TradeDate != null
                ? new DateTime(bar.Value.TradeDate.Value.Year, bar.Value.TradeDate.Value.Month, bar.Value.TradeDate.Value.Day)
                : (End ?? DateTime.Today);
        }

        /// <summary>
        /// Ignored when the collection is empty or bar is null; the replacement is written straight
        /// into _collection.
        /// </summary>
        public override void SetFirstBar(T? bar)
        {
            if (Count != 0 && bar != null)
                _collection[0] = bar.Value;
        }

        public override void SetLastBar(T? bar)
        {
            if (Count != 0 && bar != null)
                _collection[Count - 1] = bar.Value;
        }
    }

    class HistoryChunk<T> : NonLiveHistoryChunkBase<T> where T : struct, IStandardDailyBar
    {
        bool _fixAggregatedData;
        public override bool FixAggregatedData { get { return _fixAggregatedData; } }

        public HistoryChunk(IAsyncQueryResult<T> query, Func<IEnumerable<T>, IEnumerable<T>> collectionProcessor, IChunkData<T> data, bool fixAggregatedData)
            : base(query, collectionProcessor, data)
        {
            _fixAggregatedData = fixAggregatedData;
        }

        /// <summary>
        /// Only the OK and Error statuses are handled; for any other status the handler stays
        /// subscribed and waits for another response.
        /// </summary>
        protected override void OnResultResponseReceived(IAsyncQueryResult<T> result)
        {
            if (_result.DownloadStatus == DownloadStatus.OK)
            {
                // Raw and processed bars are read from _result before it is released, because
                // releasing disposes it and sets it to null.
                _dailyBars = _result.ToArray();
                _collection = _collectionProcessor(_result).Where(IsDailyBarWithinRange).ToArray();

                ReleaseResponseObject();

                // First and last daily bars come from the raw data, not from the range-filtered
                // collection.
                _firstDailyBar = _dailyBars.FirstOrNull();
                _lastDailyBar = _dailyBars.LastOrNull();

                // An empty processed collection leaves the chunk not ready and goes to CheckEOD
                // instead of raising a Reset.
                if (_collection.Length == 0)
                {
                    CheckEOD(StorageChangeType.Reset);
                    return;
                }

                _isReady = true;
                FireStorageChange(StorageChangeType.Reset);
            }
            else if (_result.DownloadStatus == DownloadStatus.Error)
            {
                // An empty raw array means later fills that index _dailyBars still find an array
                // rather than null.
                _dailyBars = new T[] { };
                ReleaseResponseObject();
                CheckEOD(StorageChangeType.Reset);
                _isReady = false;
            }
        }

        /// <summary>
        /// Unsubscribes before disposing so the handler cannot run on a disposed result; nulling
        /// _result makes repeat calls do nothing.
        /// </summary>
        void ReleaseResponseObject()
        {
            if (_result != null)
            {
                _result.ResponseReceived -= OnResultResponseReceived;
                _result.Dispose();
                _result = null;
            }
        }

        public override void Dispose()
        {
            ReleaseResponseObject();
        }

        public override bool Current
        {
            get { return false; }
        }

        public override int Count
        {
            // Zero until a successful response has set the collection.
            get { return _collection == null ? 0 : _collection.Length; }
        }

        public override T this[int index]
        {
            get { return _collection[index]; }
        }
    }
}
