/*
 * Presents a live, growing bar collection as a history chunk and keeps an optional gap-filled copy
 * of it in step as the source changes. The constructor subscribes to the collection's ListChanged
 * event, and OnCollectionChanged keeps the chunk's state current: reset, appended bars and edited
 * bars. One of the Fill methods builds _filledCollection with a bar for every calendar day, each
 * by its own strategy, and records in _mappingCollection which filled slots each source bar feeds.
 * Later edits to a source bar are copied into, or re-interpolated across, those slots. Count and
 * the indexer read the filled list once one exists, otherwise the source, both shifted by _offset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
namespace Storm
{
    internal class LiveChunk<T, Bar> : BaseHistoryChunk<Bar>, ILiveChunk<Bar> where T : class, IDisposable, IIndexedQuery<Bar>, IBindingList, IEnumerable<Bar>, IDownloadStatus where Bar : struct, IStandardDailyBar
    {
        /// <summary>
        /// Source collection; set to null by Dispose, which the event handler checks before
        /// touching it.
        /// </summary>
        private T _collection;
        /// <summary>
        /// Number of leading source bars before Begin, or with no TradeDate, that Count and the
        /// indexer skip.
        /// </summary>
        protected int _offset;
        private bool _fixAggregatedData;
        /// <summary>
        /// Day-filled copy built by a Fill method; null until one runs, and while null, edits are
        /// reported directly from the source.
        /// </summary>
        protected List<Bar> _filledCollection;
        /// <summary>
        /// For each source index, the indices in _filledCollection that take their values from that
        /// bar.
        /// </summary>
        protected List<List<int>> _mappingCollection;
        /// <summary>
        /// Set by Interpolate so that later edits spread across gap slots by DoInterpolate instead
        /// of by plain copies.
        /// </summary>
        private bool _interpolate;

        public event Action<IHistoryChunk<Bar>, DateTime?> BarChanged;

        public override bool FixAggregatedData
        {
            get { return this._fixAggregatedData; }
        }

        /// <summary>
        /// Construction time, used to tell bars that arrive during the initial catch-up apart from
        /// genuinely new ones.
        /// </summary>
        readonly DateTime _initTime = DateTime.UtcNow;
        protected LiveChunk(
            T collection,
            IChunkData<Bar> data,
            bool fixAggregatedData) :
                base(data)
        {
            this._collection = collection;
            this._collection.ListChanged += this.OnCollectionChanged;
            this._fixAggregatedData = fixAggregatedData;
        }

        private void OnCollectionChanged(object sender, ListChangedEventArgs ev)
        {
            // A reset rebuilds everything from the source: offset, a one-to-one mapping, and the
            // first and last bars.
            if (ev.ListChangedType == ListChangedType.Reset && this._collection != null)
            {
                // Counts bars until the first one dated on or after Begin; for example, with Begin
                // on the 3rd and bars on the 1st, 2nd and 3rd, the offset is 2.
                this._offset = 0;
                for (var i = 0; i < this.Collection.Count; i++)
                {
                    if (this.Collection[i].TradeDate != null)
                    {
                        if (this.Collection[i].TradeDate >= this.Begin)
                        {
                            break;
                        }
                    }
                    this._offset++;
                }

                this._mappingCollection = new List<List<int>>();
                for (var i = 0; i < this.Collection.Count; i++)
                {
                    this._mappingCollection.Add(new List<int> { i });
                }

                this._firstDailyBar = _collection.FirstOrNull();
                this._lastDailyBar = _collection.LastOrNull();

                // The chunk becomes ready only once a non-empty reset arrives; an empty one goes
                // through CheckEOD instead.
                if (this.Collection.Count == 0)
                    CheckEOD(StorageChangeType.Reset);
                else
                {
                    this._isReady = true;
                    this.FireStorageChange(StorageChangeType.Reset);
                }
            }
            else if (ev.ListChangedType == ListChangedType.ItemAdded && this._collection != null && this.Collection.Count == ev.NewIndex + 1)
            {
                var newBar = this._collection.Last();
                this._lastDailyBar = newBar;
                // The new source bar maps to the slot it is about to take: the end of the filled
                // list, or its own index when nothing is filled.
                this._mappingCollection.Add(new List<int> { this._filledCollection != null ? this._filledCollection.Count : this.Collection.Count - 1 });

                if (this._filledCollection != null)
                {
                    this._filledCollection.Add(newBar);
                }
                // A bar older than construction time that arrives within 30 seconds of
                // construction counts as part of the initial load rather than a live size change.
                if ((newBar.TradeDate.HasValue && newBar.TradeDate.Value < _initTime) && 
                     DateTime.UtcNow - _initTime < TimeSpan.FromSeconds(30))
                {
                    FireStorageChange(StorageChangeType.SizeChangedInitialUpdate);
                }
                else
                {
                    FireStorageChange(StorageChangeType.SizeChanged);
                }
            }
            else if (ev.ListChangedType == ListChangedType.ItemChanged && this._collection != null && this._filledCollection != null)
            {
                if(ev.NewIndex == ((IIndexedQuery<Bar>)this._collection).Count - 1)
                {
                    this._lastDailyBar = this._collection.Last();
                }
                // An edit to the first source bar changes the first bar, so consumers get a full
                // reset.
                if(ev.NewIndex == 0)
                {
                    this._firstDailyBar = this._collection.First();
                    FireStorageChange(StorageChangeType.Reset);
                }
                var mappedIndices = this._mappingCollection[ev.NewIndex];
                if (this._filledCollection != null)
                {
                    // Plain copy: every mapped slot gets the edited bar's values but keeps its own
                    // TradeDate. Bar is a struct, so item is a fresh copy on each pass.
                    if (!this._interpolate || (this._interpolate && mappedIndices.Count == 1))
                    {
                        mappedIndices.ForEach(x => {
                            var item = this.Collection[ev.NewIndex];
                            item.TradeDate = this._filledCollection[x].TradeDate.Value;
                            this._filledCollection[x] = item;
                            // Up to 10 slots are reported one by one through BarChanged; more than
                            // that become a single Reset.
                            if (mappedIndices.Count <= 10)
                                this.BarChanged?.Invoke(this, this._filledCollection[x].TradeDate);
                        });
                        if (mappedIndices.Count > 10)
                        {
                            FireStorageChange(StorageChangeType.Reset);
                        }
                    }
                    else
                    {
                        // In interpolation mode the list runs from the preceding real bar to this
                        // one, so only its last slot takes the new values and DoInterpolate
                        // rebuilds the slots in between.
                        this._filledCollection[mappedIndices.Last()] = this.Collection[ev.NewIndex];
                        this.DoInterpolate(this._filledCollection, mappedIndices);
                        if (mappedIndices.Count <= 10)
                            mappedIndices.ForEach(x => this.BarChanged?.Invoke(this, this._filledCollection[x].TradeDate));
                        else
                            FireStorageChange(StorageChangeType.Reset);
                    }
                }
            }
            else if (this._filledCollection == null && ev.NewIndex < Collection.Count && ev.NewIndex >= 0)
            {
                this.BarChanged?.Invoke(this, Collection[ev.NewIndex].TradeDate);
            }
        }

        /// <summary>
        /// Linear fill between the first and last mapped slots; both ends stay as they are.
        /// Example: Close 10 and 16 over four slots gives a step of 2, so the two middle slots
        /// become 12 and 14.
        /// </summary>
        private void DoInterpolate(List<Bar> filledCollection, List<int> mappedIndices)
        {
            var startBar = filledCollection[mappedIndices.First()];
            var lastBar = filledCollection[mappedIndices.Last()];
            // Reached only with at least two mapped indices, since a single index takes the
            // plain-copy path.
            var denominator = mappedIndices.Count - 1;
            var deltaOpen = ((lastBar.Open ?? 0) - (startBar.Open ?? 0)) / denominator;
            var deltaClose = ((lastBar.Close ?? 0) - (startBar.Close ?? 0)) / denominator;
            var deltaHigh = ((lastBar.High ?? 0) - (startBar.High ?? 0)) / denominator;
            var deltaLow = ((lastBar.Low ?? 0) - (startBar.Low ?? 0)) / denominator;
            // Open interest and volume are stepped as doubles, and each new value is truncated
            // back to long.
            double deltaOi = (double)((lastBar.OpenInterest ?? 0) - (startBar.OpenInterest ?? 0)) / denominator;
            double deltaVolume = (double)((lastBar.Volume ?? 0) - (startBar.Volume ?? 0)) / denominator;
            var prevBar = startBar;
            for (var i = 1; i < mappedIndices.Count - 1; i++)
            {
                // Each middle bar builds on the previous one, keeps its slot's TradeDate, and
                // carries Weight forward from the start bar.
                var newBar = new Bar
                {
                    Close = (prevBar.Close + deltaClose),
                    Open = (prevBar.Open + deltaOpen),
                    High = (prevBar.High + deltaHigh),
                    Low = (prevBar.Low + deltaLow),
                    OpenInterest = (long?)((prevBar.OpenInterest) + deltaOi),
                    Volume = (long?)(prevBar.Volume + deltaVolume),
                    Weight = prevBar.Weight,
                    TradeDate = filledCollection[mappedIndices[i]].TradeDate
                };
                prevBar = newBar;
                filledCollection[mappedIndices[i]] = prevBar;
            }
        }

        public override void Dispose()
        {
            // The guard makes repeat calls harmless; after this, the event handler ignores late
            // events because _collection is null.
            if (this._collection != null)
            {
                this._collection.ListChanged -= this.OnCollectionChanged;
                this._collection.Dispose();
                this._collection = null;
            }
        }

        protected IIndexedQuery<Bar> Collection { get { return this._collection; } }

        public override bool Current
        {
            get { return true; }
        }

        public override int Count
        {
            get
            {
                if (this._filledCollection != null)
                {
                    // _offset is applied to the filled list as well as to the source.
                    return this._filledCollection.Count - this._offset;
                }
                return this.Collection.Count - this._offset;
            }
        }

        public override Bar this[int index]
        {
            get
            {
                if(this._filledCollection != null)
                {
                    return this._filledCollection[index + this._offset];
                }
                return this.Collection[index + this._offset];
            }
        }

        /// <summary>
        /// Forward-fills from Begin to lastDate. A day with a matching source bar uses that bar,
        /// and a gap day repeats the last bar seen, which may be the previous chunk's last bar.
        /// </summary>
        public override IEnumerable<Bar> FillUsePrevious(
            [CanBeNull]IHistoryChunk<Bar> previous,
            IEnumerable<Bar> lastBars,
            DateTime lastDate)
        {
            // An empty result is returned, and no filled list is built, until the chunk is ready
            // or when lastDate is before Begin.
            if (!this.IsReady || lastDate < this.Begin)
                return EmptyEnumerable<Bar>.Instance;
            var prevBar = previous?.LastDailyBar;
            var date = Begin;
            var end = DateTime.Today;
            _mappingCollection = new List<List<int>> { new List<int> { 0 } };
            var j = 0;
            List<Bar> bars = new List<Bar>();
            do
            {
                // end is the current source bar's date with the time part dropped; once the source
                // is used up it keeps the last bar's date.
                if (j < this.Collection.Count)
                {
                    if (Collection[j].TradeDate.HasValue)
                        end = new DateTime(Collection[j].TradeDate.Value.Year, Collection[j].TradeDate.Value.Month, Collection[j].TradeDate.Value.Day);
                }

                if (end.Equals(date))
                {
                    prevBar = j >= this.Collection.Count ? prevBar : this.Collection[j];
                    if (prevBar != null)
                    {
                        bars.Add(MakeNewHistoryBar(prevBar, date));
                    }
                    // Opens the mapping list for the next source bar and records the slot just
                    // written under source bar j.
                    this._mappingCollection.Add(new List<int>());
                    this._mappingCollection[j].Add(bars.Count - 1);
                    j++;
                    date = date.AddDays(1);
                }
                else
                {
                    if (prevBar != null)
                    {
                        bars.Add(MakeNewHistoryBar(prevBar, date));
                        // Gap days before the first source bar come from the previous chunk and
                        // are mapped to no source bar.
                        if (j - 1 >= 0)
                        {
                            _mappingCollection[j - 1].Add(bars.Count - 1);
                        }
                    }
                    date = date.AddDays(1);
                }
            } while (date.CompareTo(lastDate) <= 0);

            var filteredBars = bars.Where(IsDailyBarWithinRange);
            this._firstDailyBar = filteredBars.FirstOrNull();
            this._lastDailyBar = filteredBars.LastOrNull();
            this._filledCollection = bars;
            // Returns the last seven in-range bars; with fewer than seven, Skip gets a negative
            // count and returns them all.
            return filteredBars.Skip(filteredBars.Count() - 7);
        }

        /// <summary>
        /// Back-fills up to today: gap days take the values of the next source bar. Filled slot
        /// numbers pile up in _mappingCollection[i] until bar i's date is reached, then one copy of
        /// the bar is written per slot.
        /// </summary>
        public override IEnumerable<Bar> FillUseNext(
            [CanBeNull]IHistoryChunk<Bar> next, 
            IEnumerable<Bar> lastBars)
        {
            if (!this.IsReady)
                return EmptyEnumerable<Bar>.Instance;
            var date = Begin;
            var end = DateTime.Today;
            this._mappingCollection = new List<List<int>>
            {
                new List<int>()
            };
            var i = 0;
            int j = 0;
            var bars = new List<Bar>();
            do
            {
                this._mappingCollection[i].Add(j++);
                if (i < this.Collection.Count)
                {
                    if(Collection[i].TradeDate.HasValue)
                        end = new DateTime(Collection[i].TradeDate.Value.Year, Collection[i].TradeDate.Value.Month, Collection[i].TradeDate.Value.Day);
                }
                if (end.Equals(date))
                {
                    // Dates the copies backward from the matching day; for example, three pending
                    // slots on the 10th give copies dated the 8th, 9th and 10th.
                    var tradeDay = date.AddDays(-_mappingCollection[i].Count + 1);
                    if (i < this.Count)
                    {
                        var bar = this.Collection[i];
                        foreach (var index in _mappingCollection[i])
                        {
                            bars.Add(MakeNewHistoryBar(bar, tradeDay));
                            tradeDay = tradeDay.AddDays(1);
                        }
                    }
                    i++;
                    // Starts collecting slots for the next source bar; slots after the last source
                    // bar are collected but get no bars.
                    _mappingCollection.Add(new List<int>());
                }
                date = date.AddDays(1);
            } while (date.CompareTo(DateTime.Today) <= 0);

            var filteredBars = bars.Where(IsDailyBarWithinRange);
            this._firstDailyBar = filteredBars.FirstOrNull();
            this._lastDailyBar = filteredBars.LastOrNull();
            this._filledCollection = bars;
            // Unlike the forward fills, this returns the first seven in-range bars.
            return filteredBars.Take(7);
        }

        /// <summary>
        /// Walks days from Begin to lastDate while source bars remain, counting days before the
        /// current bar's date. When the bar's date is reached, those gap days are filled by
        /// interpolateFunction between the last built bar (or previousBar if none) and the bar.
        /// </summary>
        private IEnumerable<Bar> Interpolate(
            [CanBeNull] Bar? previousBar,
            Func<Bar, Bar, int, IEnumerable<Bar>> interpolateFunction,
            DateTime lastDate)
        {
            if (!this.IsReady)
                return EmptyEnumerable<Bar>.Instance;
            this._interpolate = true;
            this._mappingCollection = new List<List<int>>(this._collection.Count());
            var k = 0;
            var bars = new List<Bar>();
            // A source bar with no TradeDate reuses the last date seen, starting from today.
            var tradeDate = DateTime.Today;
            var count = 0;
            for (var date = this.Begin; date <= lastDate && k < this.Collection.Count; date = date.AddDays(1))
            {
                var bar = this.Collection[k];
                if (bar.TradeDate.HasValue)
                    tradeDate = bar.TradeDate.Value.Date;
                if (date < tradeDate)
                {
                    count++;
                    continue;
                }
                var barsCount = bars.Count;
                var interpolatedCount = 0;
                if (count > 0)
                {
                    previousBar = bars.Any() ? bars.Last() : previousBar;
                    if (previousBar != null)
                    {
                        var interpolatedBars = interpolateFunction(previousBar.Value, bar, count);
                        bars.AddRange(interpolatedBars);
                        interpolatedCount = interpolatedBars.Count();
                    }
                }
                bars.Add(bar);
                _mappingCollection.Add(new List<int>());
                // The mapping includes the preceding built bar when gaps were interpolated, so an
                // edit can re-interpolate from it. For example, a bar at 4, gap slots 5 and 6, and
                // the new bar at 7 map to {4, 5, 6, 7}.
                if (interpolatedCount > 0 && barsCount > 0)
                    _mappingCollection.Last().Add(barsCount - 1);
                for (var i = 0; i < interpolatedCount + 1; i++)
                {
                    _mappingCollection.Last().Add(barsCount + i);
                }
                count = 0;
                k++;
            }
            var filteredCollection = bars.Where(IsDailyBarWithinRange);
            this._firstDailyBar = filteredCollection.FirstOrNull();
            this._lastDailyBar = filteredCollection.LastOrNull();
            this._filledCollection = bars;
            // Like FillUsePrevious, returns the last seven in-range bars, or all of them if there
            // are fewer.
            return filteredCollection.Skip(filteredCollection.Count() - 7);
        }

        public override IEnumerable<Bar> FillInterpolate([CanBeNull] IHistoryChunk<Bar> previous, [CanBeNull]IHistoryChunk<Bar> next,
            IEnumerable<Bar> lastBars, DateTime lastDate)
        {
            // The three FillInterpolate variants differ only in the base interpolation function
            // passed in; each one sets _interpolate.
            return Interpolate(previous?.LastDailyBar, InterpolateBarsWithWeekends, lastDate);
        }

        public override IEnumerable<Bar> FillInterpolateTradedDays([CanBeNull] IHistoryChunk<Bar> previous, [CanBeNull]IHistoryChunk<Bar> next,
            IEnumerable<Bar> lastBars, DateTime lastDate)
        {
            return Interpolate(previous?.LastDailyBar, InterpolateTradedDaysBars, lastDate);
        }

        public override IEnumerable<Bar> FillInterpolateSkipWeekends([CanBeNull] IHistoryChunk<Bar> previous, [CanBeNull]IHistoryChunk<Bar> next,
            IEnumerable<Bar> lastBars, DateTime lastDate)
        {
            return Interpolate(previous?.LastDailyBar, InterpolateBarsSkipWeekends, lastDate);
        }

        public override void SetFirstBar(Bar? bar)
        { }

        public override void SetLastBar(Bar? bar)
        { }
    }
}
