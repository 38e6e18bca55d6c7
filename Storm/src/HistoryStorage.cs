/*
 * Keeps the daily bars of one symbol as a date-ordered list of chunks that a chunk source creates
 * on demand. Get finds a bar by date or by an offset from the latest bar. When the needed chunk is
 * absent or still loading, Get asks the source for it and returns WaitingForData instead of
 * blocking. Each chunk's StorageChanged event recomputes the storage's readiness, requests
 * neighbours of empty chunks and fills missing bars according to the MissingBarOptions value. Live
 * chunks' bar changes are forwarded through BarChanged. Probe gives a text listing or dump of the
 * chunks for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm
{
    /// <summary>
    /// T is a value-type daily bar. Chunks are only added, never removed individually, until
    /// Dispose clears and disposes all of them.
    /// </summary>
    public class HistoryStorage<T> : IDisposable, ICanBeProbed where T : struct, IStandardDailyBar
    {
        #region Private and protected fields
        protected SymbolData _symbol;
        protected IChunkSource<T> _chunkSource;
        /// <summary>
        /// Kept in ascending date order by InsertChunkInList. Dispose sets it to null, so Count,
        /// Get and the probes must not be used afterwards.
        /// </summary>
        protected List<IHistoryChunk<T>> _chunks = new List<IHistoryChunk<T>>();
        protected ILogger _log;
        /// <summary>
        /// Written only by OnChunkStorageChanged: true once every chunk reports IsReady and the
        /// fill step has run.
        /// </summary>
        protected bool _isReady;
        /// <summary>
        /// Used only by Get for DateInputOption.NotToday: returning true for the found bar's trade
        /// date makes the lookup step back one bar.
        /// </summary>
        protected Func<DateTime?, bool> _noTodayDataFilter;
        /// <summary>
        /// Chooses both the fill strategy in Fill and which neighbouring chunks Get requests when a
        /// date falls outside the loaded bars.
        /// </summary>
        private MissingBarOptions _missingDataOptions;
        /// <summary>
        /// Shared by all instances; subclasses can substitute their own comparer through the
        /// virtual DateComparer property.
        /// </summary>
        private static readonly HistoryDateComparer _dateComparer = new HistoryDateComparer();
        #endregion

        #region Public interface
        /// <summary>
        /// Only stores its arguments. No chunk is requested here; the first Get or FetchMoreData
        /// triggers loading. log may be null, because Log checks for it.
        /// </summary>
        public HistoryStorage(IChunkSource<T> chunkSource, Func<DateTime?, bool> noTodayFilter, SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log)
        {
            _missingDataOptions = missingDataOptions;
            _symbol = symbol;
            _chunkSource = chunkSource;
            _log = log;
            _noTodayDataFilter = noTodayFilter;
            Register();
        }

        /// <summary>
        /// Allows you to check whether history data is ready.
        /// </summary>
        public bool IsReady { get { return _isReady; } }
        #endregion

        #region Debug Support
        protected void Log(string msg)
        {
            if (_log != null) _log.Log(msg);
        }
        #endregion

        #region Chunk related operations
        /// <summary>
        /// Null when no chunk has been added yet, so callers test for null before reading Current
        /// or Begin.
        /// </summary>
        protected IHistoryChunk<T> LastChunk
        {
            get { return Chunks.Count > 0 ? Chunks[Chunks.Count - 1] : null; }
        }

        /// <summary>
        /// Evaluates to -1 on an empty list, matching the "not found" value used by
        /// FindChunkIndexForDate.
        /// </summary>
        protected int LastChunkIndex{get{return Chunks.Count - 1;}}

        /// <summary>
        /// Allows you to normalize converted dates, if data provider does not provide
        /// standard bar dates.
        /// </summary>
        protected virtual DateTime DenormalizeDateTime(DateTime dt) { return dt; }

        /// <summary>
        /// A null date means the latest data. If the last chunk is already the current one, no
        /// second current chunk is made; the chunk just before it is requested instead. For a real
        /// date, the denormalized value is only used to check whether an existing chunk already
        /// covers it. MakeChunk still receives the original date. Duplicate requests for a covered
        /// date are therefore ignored.
        /// </summary>
        private void AddChunkForDate(DateTime? date)
        {
            if (date == null)
            {
                if (LastChunk != null && LastChunk.Current)
                {
                    InsertBefore(LastChunk);
                    return;
                }
            }
            else
            {
                DateTime dt = DenormalizeDateTime(date.Value);
                if (Chunks.Find(c => DateComparer.FallsWithinRange(dt, c.Begin, c.End)) != null)
                {
                    return;
                }
            }
 
            IHistoryChunk<T> c = _chunkSource.MakeChunk(_symbol, date);
            InsertChunkInList(c);
        }

        /// <summary>
        /// Requests the chunk holding the day before chunk.Begin, unless some chunk already covers
        /// that day. A chunk whose EOD is true never gets a predecessor from here.
        /// </summary>
        private void InsertBefore(IHistoryChunk<T> chunk)
        {
            if (chunk.EOD == true)
                return;

            if (Chunks.Find(c => DateComparer.FallsWithinRange(chunk.Begin - TimeSpan.FromDays(1), c.Begin, c.End)) == null)
            {
                IHistoryChunk<T> c = _chunkSource.MakeChunk(_symbol, chunk.Begin - TimeSpan.FromDays(1));
                InsertChunkInList(c);
            }
        }

        /// <summary>
        /// Mirror of InsertBefore for the day after chunk.End. A Current chunk, or one with no End,
        /// gets no successor.
        /// </summary>
        private void InsertAfter(IHistoryChunk<T> chunk)
        {
            if (chunk.Current)
                return;

            if (chunk.End != null &&  (Chunks.Find(c => DateComparer.FallsWithinRange(chunk.End.Value + TimeSpan.FromDays(1), c.Begin, c.End)) == null))
            {
                IHistoryChunk<T> c = _chunkSource.MakeChunk(_symbol, chunk.End.Value + TimeSpan.FromDays(1));
                InsertChunkInList(c);
            }
        }

        /// <summary>
        /// The chunk goes before the first existing chunk that begins after the new chunk's End.
        /// Example: with chunks covering days 1–10 and 21–30, a chunk ending on day 20 lands at
        /// index 1. A chunk with no End, or one later than all others, is appended.
        /// </summary>
        private void InsertChunkInList(IHistoryChunk<T> chunk)
        {
            int index = -1;


            if (chunk.End != null)
            {
                index = -1;
                int count = _chunks.Count;
                for (int i = 0; i < count; ++i)
                {
                    IHistoryChunk<T> c = _chunks[i];
                    if (chunk.End.Value < c.Begin)
                    {
                        index = i;
                        break;
                    }
                }
            }

            if (index == -1)
                Chunks.Add(chunk);
            else
                Chunks.Insert(index, chunk);


            // Subscribing before the readiness check below means a chunk that becomes ready later
            // still triggers the recomputation.
            chunk.StorageChanged += OnChunkStorageChanged;

            // A chunk that is ready on arrival may never raise StorageChanged again, so the
            // handler is run directly. This can re-enter OnChunkStorageChanged while an outer call
            // is still iterating its own copy of the chunk list.
            if (chunk.IsReady)
            {
                OnChunkStorageChanged(chunk, StorageChangeType.Reset);
            }


            // Only live chunks publish BarChanged; their changes are relayed to this storage's
            // BarChanged subscribers through OnBarChanged.
            ILiveChunk<T> live_chunk = chunk as ILiveChunk<T>;
            if (live_chunk != null)
            {
                live_chunk.BarChanged += OnBarChanged;
                Log(string.Format("Live chunk added for symbol {0}, start: {1}", _symbol.Symbol, chunk.Begin));
            }
            else
                Log(string.Format("Chunk added for symbol {0}, range {1} - {2}", _symbol.Symbol, chunk.Begin, chunk.End.Value));
        }
        #endregion

        #region Storage Chunk interface
        /// <summary>
        /// Runs after any chunk changes. With all chunks ready and none empty, it fills and marks
        /// the storage ready. Otherwise every ready but empty chunk has its neighbours on both
        /// sides requested, so that filling has real bars to borrow from. Newly made chunks that
        /// are not ready yet keep _isReady false until their own StorageChanged arrives.
        /// </summary>
        protected void OnChunkStorageChanged(IHistoryChunk<T> sender, StorageChangeType changeType)
        {
            bool chunksReady = _chunks.All(c => c.IsReady);
            bool hasEmptyChunks = _chunks.Any(c => c.IsEmpty);

            if (!hasEmptyChunks && chunksReady)
            {
                Fill();
                _isReady = true;
            }
            else
            {
                
                // A copy is iterated because InsertBefore and InsertAfter insert into _chunks,
                // which would invalidate a live Where enumeration.
                List<IHistoryChunk<T>> rangeToFill = new List<IHistoryChunk<T>>(_chunks.Where(x => x.IsEmpty && x.IsReady));
                foreach (var c in rangeToFill)
                {
                    InsertBefore(c);
                    InsertAfter(c);
                }

                // Empty chunks no longer block readiness here. Filling runs as soon as every
                // chunk, including those just requested, is ready.
                _isReady = _chunks.All(x => x.IsReady);
                if (_isReady)
                    Fill();
            }

            // Subscribers get the range of the chunk that raised the change, not of the whole
            // storage.
            if (StorageChanged != null)
                StorageChanged(new StorageChangeEventArgs<T>() { Source = this, ChangeType = changeType, Begin = sender.Begin, End = sender.End  });
        }

        /// <summary>
        /// PreviousTraded and CarryForward share one forward pass. The three interpolation options
        /// differ only in the per-chunk method passed to FillInterpolate. The two Ignore options
        /// leave gaps unfilled.
        /// </summary>
        private void Fill()
        {
            switch (_missingDataOptions)
            {
                case MissingBarOptions.NextTrade:
                    FillNext();
                    break;
                case MissingBarOptions.PreviousTraded:
                case MissingBarOptions.CarryForward:
                    FillPrevious();
                    break;
                case MissingBarOptions.Interpolate:
                    FillInterpolate(InterpolateWithWeekends);
                    break;
                case MissingBarOptions.InterpolateTradedDays:
                    FillInterpolate(InterpolateTradedDays);
                    break;
                case MissingBarOptions.CarryForwardTraded:
                    FillInterpolate(InterpolateSkipWeekends);
                    break;
                case MissingBarOptions.Ignore:
                case MissingBarOptions.IgnoreMarkToCloudPricer:
                    break;
            }
        }

        #region Handling missing data
        /// <summary>
        /// Handles missing bar option that is based on data interpolation:
        /// It is assumed that chunks are in order of ascending date and if we meet a chunk that is empty,
        /// we need to interpolate it's data based on the first non-empty chunk in series. We just need to
        /// figure out if we're looking to the first non-empty chunk, the last non-empty chunk or something in the middle.
        /// It all depends on what we found first in the series.
        /// </summary>
        private void FillInterpolate(Func<IHistoryChunk<T>, IEnumerable<T>, int, int, DateTime, IEnumerable<T>> function)
        {
            // With no chunk holding any bar there is nothing to interpolate from.
            if (!Chunks.Any(x=>!x.IsEmpty))
            {
                return;
            }

            // This is the trade date of the last bar in the latest non-empty chunk. It is
            // DateTime.Today when that chunk has no last bar or the bar has no trade date.
            DateTime lastDate = Chunks.Last(x => !x.IsEmpty).LastDailyBar?.TradeDate ?? DateTime.Today;

            IHistoryChunk<T> previousChunk = null;
            IEnumerable<T> previousBars = EmptyEnumerable<T>.Instance;
            // Each iteration hands the chunk the previous chunk, the bars produced for it and the
            // index of the next chunk that can supply a right-hand value. The chunk's result
            // becomes previousBars for the following chunk.
            for(int i = 0; i < Chunks.Count; ++i)
            {
                int nextChunkIndex = FindNextChunkWithValue(i);
                previousBars = function(previousChunk, previousBars, i, nextChunkIndex, lastDate);
                previousChunk = Chunks[i];
            }
        }

        private IEnumerable<T> InterpolateWithWeekends(IHistoryChunk<T> previous, IEnumerable<T> previousBars, int i, int nextChunkIndex, DateTime lastDate)
        {
            // re-using previousBars rather than extracting last value from the chunk
            // this is generally cheaper if previous value is still in memory
            if (ChunksAreConsecutive(previous, Chunks[i]))
            {
                // For a null previous chunk, ChunksAreConsecutive returns true, so the first chunk
                // also reaches this branch, with null as previous. A next index of -1 becomes
                // null, meaning there is no right-hand neighbour.
                return Chunks[i].FillInterpolate(previous, nextChunkIndex == -1 ? null : Chunks[nextChunkIndex], previousBars, lastDate);
            }
            else
            {
                // A gap in dates between the previous chunk and this one means the previous values
                // must not be bridged across it, so null is passed as the previous chunk.
                return Chunks[i].FillInterpolate(null, nextChunkIndex == -1 ? null : Chunks[nextChunkIndex], previousBars, lastDate);
            }
        }
        
        private IEnumerable<T> InterpolateTradedDays(IHistoryChunk<T> previous, IEnumerable<T> previousBars, int i, int nextChunkIndex, DateTime lastDate)
        {
            if (ChunksAreConsecutive(previous, Chunks[i]))
            {
                // Same adjacency rule as InterpolateWithWeekends, calling the traded-days variant
                // of the chunk's interpolation.
                return Chunks[i].FillInterpolateTradedDays(previous, nextChunkIndex == -1 ? null : Chunks[nextChunkIndex], previousBars, lastDate);
            }
            else
            {
                return Chunks[i].FillInterpolateTradedDays(null, nextChunkIndex == -1 ? null : Chunks[nextChunkIndex], previousBars, lastDate);
            }
        }

        private IEnumerable<T> InterpolateSkipWeekends(IHistoryChunk<T> previous, IEnumerable<T> previousBars, int i, int nextChunkIndex, DateTime lastDate)
        {
            if (ChunksAreConsecutive(previous, Chunks[i]))
            {
                // Same adjacency rule again, calling the skip-weekends variant used for
                // CarryForwardTraded.
                return Chunks[i].FillInterpolateSkipWeekends(previous, nextChunkIndex == -1 ? null : Chunks[nextChunkIndex], previousBars, lastDate);
            }
            else 
            {
                return Chunks[i].FillInterpolateSkipWeekends(null, nextChunkIndex == -1 ? null : Chunks[nextChunkIndex], previousBars, lastDate);
            }
        }

        /// <summary>
        /// Skips forward over empty chunks that touch each other in date and stops at the first
        /// chunk that has bars or is not adjacent. Example: chunk 0 has data, chunks 1 and 2 are
        /// empty and adjacent, chunk 3 has data; starting at 0 returns 3. If chunk 2 is not
        /// adjacent to chunk 1, it returns 2. Running past the end returns -1.
        /// </summary>
        private int FindNextChunkWithValue(int chunkIndex)
        {
            IHistoryChunk<T> previousChunk = Chunks[chunkIndex];
            chunkIndex++;
            while ((chunkIndex < Chunks.Count) && ChunksAreConsecutive(previousChunk, Chunks[chunkIndex]) && Chunks[chunkIndex].IsEmpty)
            {
                previousChunk = Chunks[chunkIndex++];
            }

            return chunkIndex < Chunks.Count ? chunkIndex : -1;
        }
        /// <summary>
        /// Handles MissingBarOption.Next option. It is based on the idea to go from
        /// the end of the history storage backwards and fill missing data with the data
        /// that is following it in this series.
        /// </summary>
        private void FillNext()
        {
            // The explicit type argument selects LINQ's Enumerable.Reverse, which yields a
            // reversed sequence and leaves the list's own order untouched. List.Reverse() would
            // reorder it in place.
            var reverseChunks = Chunks.Reverse<IHistoryChunk<T>>();

            IHistoryChunk<T> previousChunk = null;
            IEnumerable<T> previousBars = EmptyEnumerable<T>.Instance;
            foreach (var chunk in reverseChunks)
            {
                // re-using previousBars rather than extracting last value from the chunk
                // this is generally cheaper if previous value is still in memory
                if (previousChunk != null && ChunksAreConsecutive(previousChunk, chunk))
                {
                    previousBars = chunk.FillUseNext(previousChunk, previousBars);
                }
                else
                {
                    previousBars = chunk.FillUseNext(null, previousBars);
                }
                
                previousChunk = chunk;
            }
        }

        /// <summary>
        /// Handles MissingBarOptions.Previous|Locf options. It is based on the idea to go
        /// from the beginning of the history storage until the end and fill missing data
        /// with the data that is preceeding it in this series.
        /// </summary>
        private void FillPrevious()
        {
            // Nothing to carry forward when every chunk is empty.
            if (!Chunks.Any(x=>!x.IsEmpty))
            {
                return;
            }

            IHistoryChunk<T> previousChunk = null;
            IEnumerable<T> previousBars = EmptyEnumerable<T>.Instance;

            // Holds the last chunk that has bars. Its last bar's date bounds how far values are
            // carried.
            var lastEmptyChunk = Chunks.Last(x => !x.IsEmpty);
            // Without a last bar in that chunk there is no end date, so no chunk is filled.
            if (!lastEmptyChunk.LastDailyBar.HasValue)
            {
                return;
            }

            DateTime? lastDate = lastEmptyChunk.LastDailyBar.Value.TradeDate;
            // CarryForward carries values past the last traded bar to the end of the last chunk.
            // For an open-ended last chunk, the end is taken as its Begin plus two years and two
            // months.
            if (this._missingDataOptions == MissingBarOptions.CarryForward)
            {
                var lastChunk = Chunks.Last();
                lastDate = lastChunk.End ?? lastChunk.Begin.AddYears(2).AddMonths(2);
            }

            // Each chunk receives the bars produced for its predecessor, or null as the chunk when
            // the two are not adjacent, so values never jump a gap.
            foreach (var chunk in Chunks)
            {
                // re-using previousBars rather than extracting last value from the chunk
                // this is generally cheaper if previous value is still in memory
                if (previousChunk != null && ChunksAreConsecutive(previousChunk, chunk))
                {
                    previousBars = chunk.FillUsePrevious(previousChunk, previousBars, lastDate.Value);
                }
                else
                {
                    previousBars = chunk.FillUsePrevious(null, previousBars, lastDate.Value);
                }

                previousChunk = chunk;
            }
        }
        #endregion

        /// <summary>
        /// Two ranges are adjacent when one ends exactly the day before the other begins, in either
        /// order. Times of day are dropped and an open End counts as today. Example: a chunk ending
        /// on day 10 and one starting on day 11 are adjacent; overlapping or identical ranges are
        /// not. A null argument counts as adjacent.
        /// </summary>
        private bool ChunksAreConsecutive(IHistoryChunk<T> first, IHistoryChunk<T> second)
        {
            if (first == null || second == null)
                return true;

            DateTime firstEnd = first.End ?? DateTime.Today;
            DateTime secondEnd = second.End ?? DateTime.Today;

            firstEnd = new DateTime(firstEnd.Year, firstEnd.Month, firstEnd.Day);
            secondEnd = new DateTime(secondEnd.Year, secondEnd.Month, secondEnd.Day);

            DateTime firstBegin = new DateTime(first.Begin.Year, first.Begin.Month, first.Begin.Day);
            DateTime secondBegin = new DateTime(second.Begin.Year, second.Begin.Month, second.Begin.Day);

            if (firstBegin.AddDays(-1).Equals(secondEnd))
                return true;

            if (secondBegin.AddDays(-1).Equals(firstEnd))
                return true;


            if (firstEnd.AddDays(1).Equals(secondBegin))
                return true;


            if (secondEnd.AddDays(1).Equals(firstBegin))
                return true;


            return false;
        }
        /// <summary>
        /// Only the changed bar's date is forwarded; the sending chunk is dropped.
        /// </summary>
        protected void OnBarChanged(IHistoryChunk<T> sender, DateTime? date)
        {
            if (BarChanged != null)
                BarChanged(date);
        }
        #endregion

        public event Action<DateTime?> BarChanged;
        public event Action<StorageChangeEventArgs<T>> StorageChanged;

        /// <summary>
        /// Handlers are detached before disposing each chunk, so no chunk event can reach this
        /// storage during or after disposal. The list is emptied afterwards.
        /// </summary>
        private void ClearStorage()
        {
            foreach (var chunk in _chunks)
            {
                ILiveChunk<T> lchunk = chunk as ILiveChunk<T>;
                if (lchunk != null)
                    lchunk.BarChanged -= OnBarChanged;

                if (chunk != null)
                {
                    chunk.StorageChanged -= OnChunkStorageChanged;
                    chunk.Dispose();
                }
            }
            _chunks.Clear();
        }

        #region IDisposable Members
        /// <summary>
        /// A second call does nothing, because the first sets _chunks to null.
        /// </summary>
        public void Dispose()
        {
            if (_chunks != null)
            {
                ClearStorage();
                _chunks = null;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Sums the bar counts of all loaded chunks; it does not include bars of chunks not yet
        /// requested.
        /// </summary>
        public int Count
        {
            get
            {
                int ret = 0;
                foreach (var chunk in _chunks)
                {
                    ret += chunk.Count;
                }
                return ret;
            }
        }

        /// <summary>
        /// Exposes the working list itself. Adding to it directly bypasses the ordering and event
        /// subscription done by InsertChunkInList.
        /// </summary>
        public List<IHistoryChunk<T>> Chunks{get{return _chunks;}}

        protected virtual IDateComparer DateComparer
        {
            get
            {
                return _dateComparer;
            }
        }


        #endregion

        #region Data retrieval
        /// <summary>
        /// Returns -1 when there are no chunks. A null date resolves only to a current last chunk.
        /// Any date on or after the current chunk's Begin goes to that chunk, because its range is
        /// open-ended. Other dates use a linear scan for the first chunk whose range contains the
        /// date.
        /// </summary>
        protected int FindChunkIndexForDate(DateTime? date)
        {
            int result = -1;
            if (LastChunk != null)
            {
                if(date == null)
                {
                    if(!LastChunk.Current) return -1;
                    else return LastChunkIndex;
                }

                // check if we're getting quotes for the current day
                if (LastChunk.Current && date.HasValue && DateComparer.Compare(LastChunk.Begin, date.Value) <= 0)
                {
                    result = LastChunkIndex;
                }
                else
                {
                    int count = _chunks.Count;
                    for (int i = 0; i < count; ++i)
                    {
                        IHistoryChunk<T> c = _chunks[i];
                        if (DateComparer.FallsWithinRange(date.Value, c.Begin, c.End))
                        {
                            result = i;
                            break;
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Returns either a bar or a status: OutOfBounds, WaitingForData or EmptyDate. Any option
        /// other than Date looks at the latest data, and index offsets from the bar that is found.
        /// When the needed chunk is missing, it is requested and WaitingForData is returned; Get
        /// never waits.
        /// </summary>
        public BarHolder<T> Get(DateInput date, int? index)
        {
            if (date.Option == DateInputOption.None)
                return new BarHolder<T>(BarFindResult.OutOfBounds);

            DateTime? dateTime = (date.Option == DateInputOption.Date) ? date.Date : null;
            int chunkIndex = FindChunkIndexForDate(dateTime);

            // A chunk made by the source may already be ready. In that case the search is repeated
            // at once instead of reporting WaitingForData.
            if (chunkIndex < 0)
            {
                DateTime? targetChunkDate = dateTime != null ? dateTime.Value : (DateTime?)null;
                AddChunkForDate(targetChunkDate);
                bool isAllsReady = Chunks.All(x => x.IsReady);
                if (!isAllsReady)
                    return new BarHolder<T>(BarFindResult.WaitingForData);
                else
                    chunkIndex = FindChunkIndexForDate(dateTime);
            }

            int nextBarId = -1;
            // Repeats until a bar index is found. A continue statement jumps to the while test,
            // and nextBarId is never -1 there, so it leaves the loop with the found bar.
            do
            {
                if (!_chunks[chunkIndex].IsReady)
                    return new BarHolder<T>(BarFindResult.WaitingForData);


                nextBarId = FindBarInChunk(_chunks[chunkIndex], dateTime);

                // Both "no bar" and "matched the chunk's last bar" can mean the requested date
                // lies beyond this chunk, which may need a neighbouring chunk to resolve.
                if (nextBarId == -1 || nextBarId == _chunks[chunkIndex].Count - 1)
                {
                    if (nextBarId == -1)
                    {
                        // A chunk with EOD true and no matching bar ends the search, because
                        // nothing earlier is fetched.
                        if (_chunks[chunkIndex].EOD == true)
                            return new BarHolder<T>(BarFindResult.OutOfBounds);

                    }

                    // The gap handling below applies only to exact date lookups without an offset.
                    if (index == null && date.Option == DateInputOption.Date && date.Date != null)
                    {
                        if (DateComparer.Compare(_chunks[chunkIndex].Begin, date.Date.Value) <= 0
                            || (_chunks[chunkIndex].End != null && DateComparer.Compare(_chunks[chunkIndex].End.Value, date.Date.Value) >= 0))
                        {
                            if (_missingDataOptions != MissingBarOptions.Ignore && _missingDataOptions != MissingBarOptions.IgnoreMarkToCloudPricer)
                            {
                                if (_chunks[chunkIndex].EOD == false)
                                {
                                    if (nextBarId != -1)
                                    {
                                        if (nextBarId != _chunks[chunkIndex].Count - 1)
                                        {
                                            continue;
                                        }
                                        else 
                                        {
                                            // The last bar matched. If its date is on or after the
                                            // requested date, or it has no date, that bar is used.
                                            // Otherwise the date lies past the chunk's bars and
                                            // neighbours are needed for filling.
                                            var dt = _chunks[chunkIndex][nextBarId].TradeDate;
                                            if (dt == null || DateComparer.Compare(dt.Value, date.Date.Value) >= 0)
                                            {
                                                continue;
                                            }
                                        }
                                    }

                                    // The next span is requested only for a bounded chunk. The
                                    // options choose which side the fill will read from:
                                    // interpolation needs both sides, NextTrade the later one, and
                                    // the carry options the earlier one. Once those chunks load,
                                    // OnChunkStorageChanged performs the fill.
                                    var prevTimeSpan = _chunkSource.GetPrevChunkTimeSpan(_chunks[chunkIndex]);
                                    var nextTimeSpan = _chunks[chunkIndex].End != null ? _chunkSource.GetNextChunkTimeSpan(_chunks[chunkIndex]) : null;
                                    switch (_missingDataOptions)
                                    {
                                        case MissingBarOptions.Interpolate:
                                        case MissingBarOptions.InterpolateTradedDays:
                                        case MissingBarOptions.CarryForwardTraded:
                                            AddChunkForDate(prevTimeSpan.Item1);
                                            if (nextTimeSpan != null)
                                                AddChunkForDate(nextTimeSpan.Item1);
                                                break;
                                        case MissingBarOptions.NextTrade:
                                            if (nextTimeSpan != null)
                                                AddChunkForDate(nextTimeSpan.Item1);
                                            break;
                                        case MissingBarOptions.CarryForward:
                                        case MissingBarOptions.PreviousTraded:
                                            AddChunkForDate(prevTimeSpan.Item1);
                                            break;
                                    }
                                    return new BarHolder<T>(BarFindResult.WaitingForData);
                                }
                            }
                            
                            // With filling disabled, or an EOD chunk, a date inside the chunk's
                            // range that has no bar is reported as EmptyDate.
                            if (nextBarId == -1)
                                return new BarHolder<T>(BarFindResult.EmptyDate);
                        }
                    }

                    // No bar at or before the date in this chunk, so the search moves to the
                    // source's previous chunk. If there is none, the earlier span is requested and
                    // Get waits.
                    if (nextBarId == -1)
                    {
                        int nextChunkIndex = _chunkSource.GetPrevChunkIndex(_chunks, chunkIndex);

                        if (nextChunkIndex < 0)
                        {
                            var timeSpan = _chunkSource.GetPrevChunkTimeSpan(_chunks[chunkIndex]);
                            AddChunkForDate(timeSpan.Item1);
                            return new BarHolder<T>(BarFindResult.WaitingForData);
                        }
                        else
                            chunkIndex = nextChunkIndex;
                    }
                }
            } while (nextBarId == -1);

            // An exact date without an offset needs the bar for that very date, not merely the
            // nearest earlier one.
            if (index == null && date.Option == DateInputOption.Date)
            {
                return FindExactBarInChunk(_chunks[chunkIndex], date.Date.Value);
            }

            // Example: NotToday with index 0 and the latest bar dated today makes id -1, so the
            // bar before it is returned.
            int id = index ?? 0;
            if (date.Option == DateInputOption.NotToday)
            {
                if (_noTodayDataFilter(_chunks[chunkIndex][nextBarId].TradeDate))
                    --id;
            }

            return FindBar(chunkIndex, nextBarId, id);
        }

        protected BarHolder<T> FindExactBarInChunk(IHistoryChunk<T> chunk, DateTime date)
        {
            // Binary search by trade date. Bars are expected in ascending date order and to carry
            // a trade date, since the comparison reads TradeDate.Value.
            int barId = chunk.BinarySearch<T, DateTime>(0, chunk.Count, date, FindExactBarInChunkComparison);
            if (barId == -1)
            {
                T lastBar = chunk[chunk.Count - 1];
                // Under CarryForward, a date after the chunk's last bar resolves to that last bar.
                // Otherwise an unmatched date is EmptyDate.
                if (_missingDataOptions == MissingBarOptions.CarryForward)
                {
                    if (lastBar.TradeDate.HasValue && lastBar.TradeDate.Value < date)
                    {
                        return new BarHolder<T>(chunk, chunk.Count - 1);
                    }
                }
                return new BarHolder<T>(BarFindResult.EmptyDate);
            }
            return new BarHolder<T>(chunk, barId);
        }

        private int FindExactBarInChunkComparison(T bar, DateTime dateTime)
        {
            return DateComparer.Compare(bar.TradeDate.Value, dateTime);
        }

        /// <summary>
        /// Returns the first index of the bar in chunk that is lesser or equal to the requested date.
        /// </summary>
        protected int FindBarInChunk(IHistoryChunk<T> chunk, DateTime? dateTime)
        {
            // A null date asks for the latest bar: the last index, or -1 for an empty chunk.
            if (dateTime == null)
            {
                if (chunk.Count == 0)
                    return -1;

                return chunk.Count - 1;
            }
            // The search uses the condition below, which accepts bars dated on or before the
            // requested date.
            return chunk.UpperBound<T, DateTime?>(0, chunk.Count, dateTime, FindBarInChunkCondition);
        }

        private bool FindBarInChunkCondition(T bar, DateTime? dateTime)
        {
            return DateComparer.Compare(bar.TradeDate.Value, dateTime.Value) <= 0;
        }

        /// <summary>
        /// Moves index bars from barIndex, crossing chunk boundaries. Forward example: Count 5,
        /// barIndex 3, index 4 gives 7, so the search continues in the next chunk with id 2 and
        /// ends at its index 2. Backward example: barIndex 1, index -3 gives -2, so id becomes -1
        /// and it ends at the previous chunk's Count-2.
        /// </summary>
        protected BarHolder<T> FindBar(int chunkIndex, int barIndex, int index)
        {
            int currentIndex = barIndex;
            int currentChunkIndex = chunkIndex;
            int id = index;

            while (true)
            {
                IHistoryChunk<T> chunk = _chunks[currentChunkIndex];

                if (!chunk.IsReady)
                    return new BarHolder<T>(BarFindResult.WaitingForData);


                currentIndex = currentIndex + id;
                if (currentIndex >= 0)
                {
                    if (currentIndex < chunk.Count)
                    {
                        // A slot inside the chunk whose bar has no trade date is reported as
                        // EmptyDate rather than returned.
                        if(chunk[currentIndex].TradeDate.HasValue)
                            return new BarHolder<T>(chunk, currentIndex);
                        return new BarHolder<T>(BarFindResult.EmptyDate);
                    }
                    else
                    {
                        int nextChunkIndex = _chunkSource.GetNextChunkIndex(_chunks, currentChunkIndex);
                        if (nextChunkIndex == -1)
                        {
                            // Running past a current chunk means the request is beyond the latest
                            // data. Past any other chunk, the following span is requested.
                            if (chunk.Current)
                                return new BarHolder<T>(BarFindResult.OutOfBounds);

                            else
                            {
                                AddChunkForDate(_chunkSource.GetNextChunkTimeSpan(chunk).Item1);
                                return new BarHolder<T>(BarFindResult.WaitingForData);
                            }
                        }
                        else
                        {
                            id = currentIndex - chunk.Count;
                            currentIndex = 0;
                            currentChunkIndex = nextChunkIndex;
                        }
                    }
                }
                else
                {
                    // Stepping before an EOD chunk is out of bounds; otherwise the earlier span is
                    // requested when no loaded chunk precedes it.
                    if (chunk.EOD == true)
                        return new BarHolder<T>(BarFindResult.OutOfBounds);

                    int nextChunkIndex = _chunkSource.GetPrevChunkIndex(_chunks, currentChunkIndex);
                    if (nextChunkIndex == -1)
                    {
                        AddChunkForDate(_chunkSource.GetPrevChunkTimeSpan(chunk).Item1);
                        return new BarHolder<T>(BarFindResult.WaitingForData);
                    }
                    else
                    {
                        id = currentIndex + 1;
                        currentChunkIndex = nextChunkIndex;
                        currentIndex = _chunks[currentChunkIndex].Count - 1;
                    }
                }
            }
        }



        /// <summary>
        /// Extends history one span backwards from the first chunk. It does nothing while that
        /// chunk is loading, when it is EOD, or when the list is empty.
        /// </summary>
        internal void FetchMoreData()
        {
            if (_chunks.Count == 0 || !_chunks[0].IsReady || _chunks[0].EOD == true)
                return;

            var timeSpan = _chunkSource.GetPrevChunkTimeSpan(_chunks[0]);
            AddChunkForDate(timeSpan.Item1);
        }
        #endregion

        #region ICanBeProbed Members

        /// <summary>
        /// Has an empty body; the constructor calls it.
        /// </summary>
        public void Register()
        {
        }

        /// <summary>
        /// Tokens are split on single spaces. The fourth token picks the topic and only "chunks" is
        /// recognised. A fifth token of "list" or "dump" picks the output, and a missing fifth
        /// token lists. Any other fifth token falls through to the "not available" reply. Example:
        /// "a b c chunks dump".
        /// </summary>
        public IEnumerable<string> Probe(string param)
        {
            string[] tokens = param.Split(" ".ToCharArray());
            if (tokens.Length >= 4)
            {
                switch (tokens[3])
                {
                    case "chunks":
                        {
                            if (tokens.Length >= 5)
                            {
                                if (tokens[4] == "list")
                                {
                                    return this.ListAllChunks();
                                }
                                else if (tokens[4] == "dump")
                                {
                                    return this.DumpAllChunks(tokens);
                                }
                            }
                            else
                            {
                                return this.ListAllChunks();
                            }

                        }
                        break;
                    default:
                        return new string[] { "probe for: " + param + " not available" };
                }
            }

            return new string[] { "probe for: " + param + " not available" };
        }

        /// <summary>
        /// Writes a header per chunk with its position and range, with "*" for an open end, and
        /// then one line per bar. The closing summary uses the second and third probe tokens, which
        /// exist because Probe only calls this with five or more tokens.
        /// </summary>
        private IEnumerable<string> DumpAllChunks(string[] args)
        {
            List<string> res = new List<string>();
            int x = 0;
            int y = 0;
            foreach (IHistoryChunk<T> ch in _chunks)
            {
                string dumpChunkHdr = string.Format("---- {0}   {1} - {2} ----", x++, ch.Begin.ToShortDateString(), ch.End.HasValue ? ch.End.Value.ToShortDateString() : "*");
                res.Add(dumpChunkHdr);

                for(int i = 0; i < ch.Count; ++i)
                {
                    string dumpBar = string.Format(ch[i].ToString());
                    res.Add(dumpBar);
                    ++y;
                }
            }

            string msg = string.Format("{0} ({1}), {2} bars in {3} chunks", args[2], args[1], y, x); 
            res.Add(msg);
            return res;
        }

        /// <summary>
        /// One line per chunk: its position in the list and its date range, with "*" for an open
        /// end.
        /// </summary>
        private IEnumerable<string> ListAllChunks()
        {
            List<string> res = new List<string>();
            int j = 0;
            foreach (IHistoryChunk<T> ch in _chunks)
            {
                string c = string.Format("{0}   {1} - {2}", j++, ch.Begin.ToShortDateString(), ch.End.HasValue ? ch.End.Value.ToShortDateString() : "*");
                res.Add(c);
            }
            return res;
        }


        /// <summary>
        /// Identifies this storage to the probing mechanism by the symbol serialized with ';' and
        /// ':' as separators.
        /// </summary>
        public string ProbeName
        {
            get
            {
                return _symbol.SerializeIntoString(';', ':'); 
            }
        }

        #endregion
    }
}
