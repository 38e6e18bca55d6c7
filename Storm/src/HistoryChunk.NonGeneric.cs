/*
 * Keeps one chunk of daily history bars loaded by an asynchronous query and builds continuous
 * daily series from it. The query's response handler stores the raw daily bars, runs them through
 * the collection processor, and raises a reset change, after which the chunk counts as ready. The
 * Fill methods walk the chunk's calendar range, either forward, backward or with interpolation.
 * They fill days that have no bar, use the neighbouring chunk's edge bar as the seed, and store
 * the processed result. They can then copy matching aggregated bars into that neighbour through
 * SetFirstBar or SetLastBar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Storm
{
    internal abstract class NonLiveHistoryChunkBase : BaseHistoryChunk
    {
        /// <summary>
        /// Asynchronous query that supplies the bars; the response handler is subscribed to it in
        /// the constructor.
        /// </summary>
        protected AsyncQueryResult<HistoryBar> _result;
        /// <summary>
        /// Processed bars that Count, the indexer and SetFirstBar/SetLastBar work on; null until
        /// the first response arrives.
        /// </summary>
        protected HistoryBar[] _collection;
        /// <summary>
        /// Raw daily bars from the query, read by the Fill methods as the source of real trade
        /// dates.
        /// </summary>
        protected HistoryBar[] _dailyBars;
        /// <summary>
        /// Turns a raw daily series into the stored collection; applied both on the first response
        /// and again after each Fill.
        /// </summary>
        protected Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> _collectionProcessor;

        protected abstract void OnResultResponseReceived(IAsyncQueryResult<HistoryBar> result);

        public NonLiveHistoryChunkBase(AsyncQueryResult<HistoryBar> query, Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> collectionProcessor, IChunkData data)
            : base(data)
        {
            _result = query;
            _result.ResponseReceived += OnResultResponseReceived;
            _collectionProcessor = collectionProcessor;
        }

        /// <summary>
        /// Создаем новый бар для даты, которой нет в _dailyBars.
        /// SHL-210.
        /// </summary>
        /// <param name="prevBar">Бар, или ноль, если предыдущего бара не существует.</param>
        /// <param name="current">Время текущего бара.</param>
        /// <param name="dateRounded">Округленное время в пределах торговой даты бара.</param>
        /// <param name="end">Конечная точка итераций.</param>
        /// <param name="dayChange">Изменение, используемое для смещения итератора.</param>
        /// <param name="startIndex">Индекс в массиве _dailyBars, с которого начинать разбор.</param>
        /// <param name="lastBars">Таблица с последними тиковыми барами.</param>
        /// <returns>Таблица с дневными барами.</returns>
        private IEnumerable<HistoryBar> FillData(HistoryBar? prevBar, DateTime current, DateTime dateRounded, DateTime end, int dayChange, int startIndex, Func<DateTime, DateTime, bool> endCondition, IEnumerable<HistoryBar> lastBars, bool reverseResult = false)
        {
            // Filled series, built in walk order; a backward walk is reversed below so it ends up
            // ascending.
            var historyData = new List<HistoryBar>();

            // Index into _dailyBars of the next real bar still to be matched; it moves by
            // dayChange and is clamped into the array.
            int counter = startIndex;
            do
            {
                // When counter is inside the array, the target date becomes the date-only part of
                // that bar's trade date; otherwise the previous target stays.
                if ((counter < _dailyBars.Length) && (counter >= 0))
                    dateRounded = new DateTime(_dailyBars[counter].TradeDate.Value.Year, _dailyBars[counter].TradeDate.Value.Month, _dailyBars[counter].TradeDate.Value.Day);
                // A real bar falls on this day, so it becomes the bar carried forward and the
                // index moves on.
                if (dateRounded.Equals(current))
                {
                    // Past the end of the array (possible only when it is empty), the carried bar
                    // is kept instead.
                    prevBar = (counter < _dailyBars.Length) ? _dailyBars[counter] : prevBar;
                    if (prevBar.HasValue)
                        historyData.Add(MakeNewHistoryBar(prevBar, current));
                    // Clamping pins counter to the last bar once all have been matched; the target
                    // date then stays behind the walk and every later day takes the else branch.
                    counter = counter + dayChange;
                    if (counter < 0)
                        counter = 0;
                    if (counter >= _dailyBars.Length)
                        counter = _dailyBars.Length - 1;
                    // The day moves in the same direction as the walk.
                    current = current.AddDays(dayChange);
                }
                else
                {
                    // No bar on this day: the last carried bar is reused for the date, so a gap
                    // Mon–Wed with bars on Mon and Wed gives Tue a copy of Mon.
                    if (prevBar.HasValue)
                        historyData.Add(MakeNewHistoryBar(prevBar, current));
                    current = current.AddDays(dayChange);
                } 
            } while (endCondition(current, end));

            // A backward walk is turned ascending and put before lastBars; a forward walk puts
            // lastBars first. Union drops bars equal to ones already taken.
            if (reverseResult)
            {
                historyData.Reverse();
                historyData = historyData.Union(lastBars).ToList();
            }
            else
                historyData = lastBars.Union(historyData).ToList();

            // Не забываем, что за Skip может последовать Take, если _collectionProcessor изменит итоговый результат.
            var validData = historyData.Where(IsDailyBarValid);
            // Edge daily bars come from the valid bars only, so a neighbouring chunk seeds from
            // real data.
            _firstDailyBar = validData.FirstOrNull();
            _lastDailyBar = validData.LastOrNull();
            _collection = _collectionProcessor(historyData).ToArray();

            // Returns the first seven valid bars for a backward walk and the last seven for a
            // forward one; with fewer than seven, Skip gets a negative count and all are returned.
            return reverseResult ? validData.Take(7) : validData.Skip(validData.Count() - 7);
        }

        #region IHistoryChunk Members
        /// <summary>
        /// Fills forward from Begin, seeded by the previous chunk's last daily bar, so leading days
        /// with no bar copy it.
        /// </summary>
        public override IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
        {
            // An empty result comes back when the chunk is not loaded or lastDate lies before its
            // start.
            if (!IsReady || lastDate < Begin) return EmptyEnumerable<HistoryBar>.Value;

           // True when lastDate lies in [Begin, End], where an open End means today; the walk then
           // stops at lastDate.
           bool haveExpandData = (Begin.CompareTo(lastDate) <= 0) && ((End ?? DateTime.Today).CompareTo(lastDate) >= 0);

            HistoryBar? prevBar = previous != null ? previous.LastDailyBar : null;

            var current = Begin;
            var end = haveExpandData ? lastDate : (End ?? DateTime.Today);

            // When the walk is not limited by lastDate and the last trade date is later than end,
            // that trade date is used instead.
            var dateRounded = end;
            if (!haveExpandData)
            {
                if (_dailyBars.Length > 0)
                {
                    if ((_dailyBars[_dailyBars.Length - 1].TradeDate ?? DateTime.Today).CompareTo(end) > 0)
                        dateRounded = _dailyBars[_dailyBars.Length - 1].TradeDate ?? DateTime.Today;
                }
            }

            int dayChange = 1;
            int startIndex = 0;

            Func<DateTime, DateTime, bool> endCondition = (x, y) => x.CompareTo(y) <= 0;

            // end fills FillData's rounded-date slot and dateRounded its loop bound, so the walk
            // runs up to the later of the two dates picked above.
            IEnumerable<HistoryBar> result = FillData(prevBar, current, end, dateRounded, dayChange, startIndex, endCondition, lastBars);

            if (FixAggregatedData)
                FixLastAggregatedBar(previous);

            return result;
        }

        /// <summary>
        /// Fills backward from the end of the range to Begin, seeded by the next chunk's first
        /// daily bar, so trailing days with no bar copy it.
        /// </summary>
        public override IEnumerable<HistoryBar> FillUseNext(IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
        {
            if (!IsReady) return EmptyEnumerable<HistoryBar>.Value;

            HistoryBar? firstDailyBar = next != null ? next.FirstDailyBar : null;
            var end = End ?? DateTime.Today;
            var current = Begin;

            // Used only as the loop bound of the backward walk, which stops once the day passes
            // Begin.
            var dateRounded = current;
            if (_dailyBars.Length > 0)
            {
                // When the last trade date is later than End or today, the walk starts from that
                // date, cut to midnight so it can equal rounded trade dates.
                if ((_dailyBars[_dailyBars.Length - 1].TradeDate ?? DateTime.Today).CompareTo(end) > 0)
                {
                    end = _dailyBars[_dailyBars.Length - 1].TradeDate ?? DateTime.Today;
                    end = new DateTime(end.Year, end.Month, end.Day);
                }
            }

            int dayChange = -1;
            // Starts from the last bar; an empty array gives 0, which FillData's range check never
            // reads.
            int startIndex = _dailyBars.Length - 1 >= 0 ? _dailyBars.Length - 1 : 0;

            Func<DateTime, DateTime, bool> endCondition = (x, y) => x.CompareTo(y) >= 0;

            IEnumerable<HistoryBar> result = FillData(firstDailyBar, end, dateRounded, current, dayChange, startIndex, endCondition, lastBars, true);

            if (FixAggregatedData)
                FixFirstAggregatedBar(next);

            return result;
        }

        /// <summary>
        /// Copies the bar in this chunk's collection that has the same trade date as the next
        /// chunk's first bar into that chunk.
        /// </summary>
        private void FixFirstAggregatedBar(IHistoryChunk next)
        {
            if (next == null)
                return;
            if (next.Count == 0)
                return;
            // Bars without a trade date map to DateTime.MinValue so the comparison never meets a
            // null; no match yields a default bar whose TradeDate is null.
            var bar = _collection.FirstOrDefault(x => (x.TradeDate ?? DateTime.MinValue).Equals(next[0].TradeDate));
            if (!(bar.TradeDate == null))
                if (bar.TradeDate.Equals(next[0].TradeDate))
                    next.SetFirstBar(bar);
        }

        /// <summary>
        /// Copies the bar in this chunk's collection that has the same trade date as the previous
        /// chunk's last bar into that chunk.
        /// </summary>
        private void FixLastAggregatedBar(IHistoryChunk previous)
        {
            if (previous == null)
                return;
            if (previous.Count < 2)
                return;
            HistoryBar lastBar = previous[previous.Count - 1];
            var bar = _collection.FirstOrDefault(x => (x.TradeDate ?? DateTime.MinValue).Equals(lastBar.TradeDate));
            if (!(bar.TradeDate == null))
                if (bar.TradeDate.Equals(lastBar.TradeDate))
                    previous.SetLastBar(bar);
        }

        /// <summary>
        /// Создаем новый бар для даты, которой нет в _dailyBars.
        /// SHL-210.
        /// </summary>
        /// <param name="previous">Предыдущий исторический чанк.</param>
        /// <param name="next">Следующий исторический чанк.</param>
        /// <param name="lastBars">Таблица с последними тиковыми барами.</param>
        /// <param name="interpolationFunction">Функция, используемая для форматирования полученных значений.</param>
        /// <returns>Таблица с дневными барами.</returns>
        private IEnumerable<HistoryBar> Interpolate(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars, Func<HistoryBar, HistoryBar, int, IEnumerable<HistoryBar>> interpolationFunction)
        {
            if (!IsReady) return EmptyEnumerable<HistoryBar>.Value;

            HistoryBar? firstDailyBar = next != null ? next.FirstDailyBar : null;
            HistoryBar? prevBar = previous != null ? previous.LastDailyBar : null;

            var dateIterator = Begin;
            var historyData = new List<HistoryBar>();

            // The walk ends on the date of the next chunk's first daily bar, or on End or today
            // when there is none.
            var dateRounded = GetEndForInterpolate(firstDailyBar);
            var end = dateRounded;

            // The next chunk's first bar is added after the chunk's own bars when both exist and
            // their trade dates differ, so the gap up to it is interpolated too.
            List<HistoryBar> dBars = firstDailyBar == null ? 
                _dailyBars.ToList() :
                _dailyBars
                    .AppendIf(_dailyBars.LastOrNull() != null && !firstDailyBar.Value.TradeDate.Equals(_dailyBars.LastOrNull().Value.TradeDate), firstDailyBar.Value)
                    .ToList();

            // Index into dBars of the next real bar to place.
            int i = 0;
            do
            {
                if (i < dBars.Count)
                    dateRounded = new DateTime(dBars[i].TradeDate.Value.Year, dBars[i].TradeDate.Value.Month, dBars[i].TradeDate.Value.Day);
                // Days from the last placed bar to today; for example, a bar on Jan 3 and today
                // Jan 6 gives 3. With no dated previous bar it is 0.
                int intervalDaysCount = (prevBar != null && prevBar.Value.TradeDate != null) ? (dateIterator - prevBar.Value.TradeDate.Value).Days : 0;

                if (dateIterator.Equals(dateRounded) && i < dBars.Count)
                {
                    // A zero gap means there is nothing to fill between bars, so the real bar is
                    // added directly.
                    if (intervalDaysCount == 0)
                    {
                        prevBar = dBars[i];
                        historyData.Add(dBars[i]);
                    }
                    else
                    {
                        // The interpolation function supplies the bars for the gap between prevBar
                        // and this bar; the real bar is added after them.
                        historyData.AddRange(interpolationFunction(prevBar.Value, dBars[i], intervalDaysCount));
                        prevBar = dBars[i];
                        historyData.Add(dBars[i]);
                    }
                    i++;
                }
                dateIterator = dateIterator.AddDays(1.0);
            } while (dateIterator.CompareTo(end) <= 0);
            
            // Puts lastBars before the filled data, and Union drops repeats.
            historyData = lastBars.Union(historyData).ToList();

            // Не забываем, что за Skip может последовать Take, если _collectionProcessor изменит итоговый результат.
            var validData = historyData.Where(IsDailyBarValid);
            _firstDailyBar = validData.FirstOrNull();
            _lastDailyBar = validData.LastOrNull();
            _collection = _collectionProcessor(historyData).ToArray();

            if (FixAggregatedData)
                FixLastAggregatedBar(previous);

            // Returns the last seven valid bars, or all of them when there are fewer.
            return validData.Skip(validData.Count() - 7);
        }

        public override IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
        {
            return Interpolate(previous, next, lastBars, InterpolateBarsWithWeekends);
        }

        public override IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
        {
            return Interpolate(previous, next, lastBars, InterpolateTradedDaysBars);
        }

        public override IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
        {
            return Interpolate(previous, next, lastBars, InterpolateBarsSkipWeekends);
        }

        /// <summary>
        /// Returns the date-only part of the bar's trade date, or End (today when open) when there
        /// is no dated bar.
        /// </summary>
        private DateTime GetEndForInterpolate(HistoryBar? bar)
        {
            return bar != null && bar.Value.TradeDate != null ? new DateTime(bar.Value.TradeDate.Value.Year,
                                                  bar.Value.TradeDate.Value.Month,
                                                  bar.Value.TradeDate.Value.Day) : (End ?? DateTime.Today);
        }

        /// <summary>
        /// Replaces the first processed bar; ignored when the collection is empty or the bar is
        /// null.
        /// </summary>
        public override void SetFirstBar(HistoryBar? bar)
        {
            if (Count == 0) return;
            if (bar == null) return;
            _collection[0] = bar.Value;
        }

        /// <summary>
        /// Replaces the last processed bar under the same rules as SetFirstBar.
        /// </summary>
        public override void SetLastBar(HistoryBar? bar)
        {
            if (Count == 0) return;
            if (bar == null) return;
            _collection[Count - 1] = bar.Value;
        }
        #endregion
    }

    internal class HistoryChunk : NonLiveHistoryChunkBase
    {
        /// <summary>
        /// Set once in the constructor; decides whether the Fill methods copy aggregated edge bars
        /// into neighbouring chunks.
        /// </summary>
        private bool _fixAggregatedData;

        #region Overrides of HistoryChunkBase
        public override bool FixAggregatedData { get { return _fixAggregatedData; } }
        #endregion

        public HistoryChunk(AsyncQueryResult<HistoryBar> query, Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> collectionProcessor, IChunkData data, bool fixAggregatedData)
            : base(query, collectionProcessor, data)
        {
            _fixAggregatedData = fixAggregatedData;
        }

        /// <summary>
        /// Called when the query responds: Ready loads and marks the chunk, Failed clears the raw
        /// bars; any other status leaves the chunk unchanged.
        /// </summary>
        protected override void OnResultResponseReceived(IAsyncQueryResult<HistoryBar> result)
        {
            if (_result.DownloadStatus == DownloadStatus.Ready)
            {
                _dailyBars = _result.ToArray();

                // Processing and ToArray must finish before ReleaseResponseObject disposes the
                // query result they enumerate.
                _collection = _collectionProcessor(_result)
                    .Where(IsDailyBarValid)
                    .ToArray();

                ReleaseResponseObject();

                // Edge daily bars come from the raw bars, not the filtered collection.
                _firstDailyBar = _dailyBars.FirstOrNull();
                _lastDailyBar = _dailyBars.LastOrNull();

                // An empty processed result leaves the chunk not ready and only runs the
                // end-of-data check.
                if (_collection.Length == 0)
                {
                    CheckEOD(StorageChangeType.Reset);
                    return;
                }

                _isReady = true;
                FireStorageChange(StorageChangeType.Reset);
            }
            else if (_result.DownloadStatus == DownloadStatus.Failed)
            {
                _dailyBars = new HistoryBar[0];
                ReleaseResponseObject();
                CheckEOD(StorageChangeType.Reset);
                _isReady = false;
            }
        }

        /// <summary>
        /// Unsubscribes, disposes and clears the query; the null check makes repeat calls do
        /// nothing.
        /// </summary>
        private void ReleaseResponseObject()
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

        #region IHistoryChunk Members
        public override bool Current { get { return false; } }

        /// <summary>
        /// Zero before any response has filled the collection.
        /// </summary>
        public override int Count { get { return _collection == null ? 0 : _collection.Length; } }

        public override HistoryBar this[int index] { get { return _collection[index]; } }
        #endregion
    }
}
