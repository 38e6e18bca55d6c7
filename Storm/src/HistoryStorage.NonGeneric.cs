using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using QuadeRex;
using Ellevo.Data;
using System.Linq;

namespace Storm
{
	/// <summary>
	/// Provides a storage and data fetching mechanism for historical price bars.
	/// </summary>
	/// <remarks>
	/// The storage transparently fetches chunks of daily price bars when it's necessary to have data for a certain day on a chunk.
	/// Currently, chunks are fetched with lot of overlap. 
	/// </remarks>
	public class HistoryStorage: IDisposable, ICanBeProbed
	{
		public event Action<DateTime?> BarChanged;
		public event Action<StorageChangeEventArgs> StorageChanged;

		public List<IHistoryChunk> Chunks {
			get {
				return _chunks;
			}
		}

		protected List<IHistoryChunk> _chunks = new List<IHistoryChunk>();
		protected SymbolData _symbol;
		protected IChunkSource _chunkSource;
		protected ILogger _log;
		protected bool _isReady;
		protected Func<DateTime?, bool> _noTodayDataFilter;

		private MissingBarOptions _missingDataOptions;
		private static readonly HistoryDateComparer _dateComparer = new HistoryDateComparer();

		public HistoryStorage(IChunkSource chunkSource, Func<DateTime?, bool> noTodayFilter, SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log)
		{
			_missingDataOptions = missingDataOptions;
			_symbol = symbol;
			_chunkSource = chunkSource;
			_log = log;
			_noTodayDataFilter = noTodayFilter;

			// Subscribe this instance for probing
			Register();
		}

		/// <summary>
		/// Gets a value indicating whether the storage is ready to serve prices and dates.
		/// </summary>
		public bool IsReady {
			get { return _isReady; }
		}

		/// <summary>
		/// Logs the message onto the current logger.
		/// </summary>
		protected void Log(string msg)
		{ 
			if(_log != null) 
				_log.Log(msg);
		}

		/// <summary>
		/// Gets the last chunk in the storage.
		/// </summary>
		protected IHistoryChunk LastChunk
		{
			get { return Chunks.Count > 0 ? Chunks[Chunks.Count-1] : null; }
		}

		protected int LastChunkIndex
		{
			get { return Chunks.Count -1; }
		}

		/// <summary>
		/// Denormalizes the data/time - converts the instance to the exchange time if the underlying bars are stored in a timezone other than server time.
		/// </summary>
		protected virtual DateTime DenormalizeDateTime(DateTime dt)
		{
			return dt;
		}

		/// <summary>
		/// Adds a chunk of history for the given date.
		/// </summary>
		/// <param name="date">A date #nullable</param>
		/// <remarks>
		/// Prorgrammers must make sure that no overlapping chunks are allowed, so it makes sense to do some checking before
		/// adding chunks. If <paramref name="date"/> is null, the behaviour is undefined, unless
		/// there's a current chunk ready.
		/// </remarks>
		private void AddChunkForDate(DateTime? date)
		{
			#region Assert chunk doesn't already exist
			// A null date means the live chunk. If the live chunk already exists, the chunk before
			// it is fetched instead of creating a second live chunk.
			if(!date.HasValue) {
				if (LastChunk != null && LastChunk.Current) {
					// Hold on
					InsertBefore(LastChunk);
					return;
				}
			} else {
				var dt = DenormalizeDateTime(date.Value);
				// The date is converted to storage time before the overlap check, so chunks are
				// not duplicated for a date that is already covered.
				if (Chunks.Find(c => DateComparer.FallsWithinRange(dt, c.Begin, c.End)) != null)
					return;
			}
			#endregion

			var newChunk = _chunkSource.MakeChunk(_symbol, date);
			
			InsertChunkInList(newChunk);
		}

		/// <summary>
		/// Inserts a chunk with data before the given chunk
		/// </summary>
		private void InsertBefore(IHistoryChunk chunk)
		{
			// Only if there's no previous chunk already
			if (chunk.EOD == true)
				return;
			// The new chunk is requested for the day before this chunk begins, and only if no
			// chunk covers that day.
			if (Chunks.Find(c => DateComparer.FallsWithinRange(chunk.Begin.AddDays(-1), c.Begin, c.End)) == null) {
				var newChunk = _chunkSource.MakeChunk(_symbol, chunk.Begin.AddDays(-1));
				InsertChunkInList(newChunk);
			}
		}

		/// <summary>
		/// Inserts a chunk with data after the given chunk
		/// </summary>
		private void InsertAfter(IHistoryChunk chunk)
		{
			if (chunk.Current) return;


			// Only if there's no next chunk already
			if (chunk.End.HasValue && Chunks.Find(c => DateComparer.FallsWithinRange(chunk.End.Value.AddDays(1), c.Begin, c.End)) == null) {
				var newChunk = _chunkSource.MakeChunk(_symbol, chunk.End.Value.AddDays(1));
				InsertChunkInList(newChunk);
			}
		}


		/// <summary>
		/// Inserts the chunk in the sorted chunk list.
		/// </summary>
		private void InsertChunkInList(IHistoryChunk chunk)
		{
			int foundIndex = -1;

			// The list is kept in date order. A chunk goes before the first chunk that begins
			// after it ends. A chunk with no End, the live one, is always appended.
			if (chunk.End.HasValue) {
				foundIndex = -1;
				for (int i = 0, vCount = _chunks.Count; i < vCount; i++) {
					var current = _chunks[i];
					if (chunk.End.Value < current.Begin) {
						foundIndex = i;
						break;
					}
				}
			}

			if (foundIndex == -1) {
				Chunks.Add(chunk);
			} else {
				Chunks.Insert(foundIndex, chunk);
			}
			
			// Handlers are attached here and detached in ClearStorage. Each chunk must pass
			// through this method only once, or its events are handled twice.
			chunk.StorageChanged += OnChunkStorageChanged;

			var live = chunk as ILiveChunk;
			if (live != null) {
				live.BarChanged += OnBarChanged;
				Log(string.Format("Live chunk added for symbol {0}, start: {1}", _symbol.Symbol, chunk.Begin));
				return;
			}
			// Only non-live chunks reach this line, and it relies on them having an End.
			Log(string.Format("Chunk added for symbol {0}, range {1} - {2}", _symbol.Symbol, chunk.Begin, chunk.End.Value));
		}

		/// <summary>
		/// Called when the chunk storage changes: data has been appended, when the JS is ready, etc.
		/// </summary>
		protected void OnChunkStorageChanged(IHistoryChunk sender, StorageChangeType changeType)
		{
			// Filling happens only once every chunk is ready; filling against half-loaded
			// neighbours would use incomplete bars.
			var allReady = Chunks.All(c => c.IsReady);
			if (!Chunks.Any(c => c.IsEmpty) && allReady) {
				Fill();
				_isReady = true;
			} else {
				// Chunks that are ready but empty cause their neighbours to be fetched, so the
				// fill has data on both sides. The list is copied first because InsertBefore and
				// InsertAfter add to Chunks.
				var toFill = new List<IHistoryChunk>(Chunks.Where(x => x.IsEmpty && x.IsReady));
				foreach (var chunk in toFill) {
					InsertBefore(chunk);
					InsertAfter(chunk);
				}

				_isReady = Chunks.All(x => x.IsReady);
				if (_isReady) {
					Fill();
				}
			}

			// The event fires on every chunk change, even while the storage is not yet ready.
			EventHelper.Fire(StorageChanged, new StorageChangeEventArgs { 
				Source = this, 
				ChangeType = changeType, 
				Begin = sender.Begin, 
				End = sender.End
			});	
		}

		private void Fill()
		{
			switch (_missingDataOptions) {
				case MissingBarOptions.FillNext:
					FillNext();
					break;
				case MissingBarOptions.FillPrevious:
				// FillPrevious checks the option again to widen the fill range in online mode.
				// SkipDay options have no case here and leave gaps unfilled.
				case MissingBarOptions.FillPreviousOnline:
					FillPrevious();
					break;
				case MissingBarOptions.Interpolate:
					FillInterpolate(InterpolateWithWeekends);
					break;
				case MissingBarOptions.InterpolateTradedDays:
					FillInterpolate(InterpolateTradedDays);
					break;
				case MissingBarOptions.InterpolateOnline:
					FillInterpolate(InterpolateSkipWeekends);
					break;
			}
		}

		private void FillInterpolate(Func<IHistoryChunk, IEnumerable<HistoryBar>, int, int, IEnumerable<HistoryBar>> function)
		{
			IHistoryChunk previousChunk = null;
			IEnumerable<HistoryBar> previousBars = EmptyEnumerable<HistoryBar>.Value;

			for (int i = 0; i < Chunks.Count; i++) {
				// The next neighbour skips over consecutive empty chunks, so interpolation reaches
				// the nearest real bar.
				var nextChunkIndex = FindNextChunkWithValue(i);
				previousBars = function(previousChunk, previousBars, i, nextChunkIndex);
				previousChunk = Chunks[i];
			}
		}

		private IEnumerable<HistoryBar> InterpolateWithWeekends(IHistoryChunk previousChunk, IEnumerable<HistoryBar> previousBars, int current, int nextChunk)
		{
			if (ChunksAreConsecutive(previousChunk, Chunks[current])) {
				return Chunks[current].FillInterpolate(previousChunk, nextChunk != -1 ? Chunks[nextChunk] : null, previousBars);
			} else {
				return Chunks[current].FillInterpolate(null, nextChunk != -1 ? Chunks[nextChunk] : null, previousBars);
			}
		}

		private IEnumerable<HistoryBar> InterpolateTradedDays(IHistoryChunk previousChunk, IEnumerable<HistoryBar> previousBars, int current, int nextChunk)
		{
			if (ChunksAreConsecutive(previousChunk, Chunks[current])) {
				return Chunks[current].FillInterpolateTradedDays(previousChunk, nextChunk != -1 ? Chunks[nextChunk] : null, previousBars);
			} else {
				return Chunks[current].FillInterpolateTradedDays(null, nextChunk != -1 ? Chunks[nextChunk] : null, previousBars);
			}
		}

		private IEnumerable<HistoryBar> InterpolateSkipWeekends(IHistoryChunk previousChunk, IEnumerable<HistoryBar> previousBars, int current, int nextChunk)
		{
			if (ChunksAreConsecutive(previousChunk, Chunks[current])) {
				return Chunks[current].FillInterpolateSkipWeekends(previousChunk, nextChunk != -1 ? Chunks[nextChunk] : null, previousBars);
			} else {
				return Chunks[current].FillInterpolateSkipWeekends(null, nextChunk != -1 ? Chunks[nextChunk] : null, previousBars);
			}
		}

		/// <summary>
		/// From the given index on _chunks, forward the list 
		/// until we find a valid bar on a chunk. Returns its index or
		/// -1 if there's no valid bar.
		/// </summary>
		private int FindNextChunkWithValue(int chunkIndex)
		{
			var prev = Chunks[chunkIndex];
			++chunkIndex;
			// The scan stops at a gap in dates as well as at a non-empty chunk. A non-consecutive
			// chunk is still returned as the neighbour.
			while (chunkIndex < Chunks.Count && ChunksAreConsecutive(prev, Chunks[chunkIndex]) && Chunks[chunkIndex].IsEmpty) {
				prev = Chunks[chunkIndex];
				++chunkIndex;
			}

			return chunkIndex < Chunks.Count ? chunkIndex : -1;
		}

		private void FillNext()
		{
			// FillNext walks from the latest chunk to the earliest, so each chunk can borrow from
			// the chunk after it.
			var chunks = Enumerable.Reverse(Chunks);
			IHistoryChunk previousChunk = null;

			IEnumerable<HistoryBar> prev = EmptyEnumerable<HistoryBar>.Value;
			foreach (var chunk in chunks) {
				if(previousChunk != null && ChunksAreConsecutive(previousChunk, chunk)) {
					prev = chunk.FillUseNext(previousChunk, prev);
				} else {
					prev = chunk.FillUseNext(null, prev);
				}
				previousChunk = chunk;
			}
		}

		private void FillPrevious()
		{
			// With no bars anywhere there is nothing to copy forward.
			if(!Chunks.Any(x => !x.IsEmpty)) {
				return;
			}

			IHistoryChunk previousChunk = null;
			IEnumerable<HistoryBar> prev = EmptyEnumerable<HistoryBar>.Value;

			// Despite the name, this is the last non-empty chunk in list order, which holds the
			// latest dates because the list is sorted by date.
			var chunkWithEarliestDateTime = Chunks.Last(x => !x.IsEmpty);
			if(!chunkWithEarliestDateTime.LastDailyBar.HasValue) {
				return;
			}
			var endRange = chunkWithEarliestDateTime.LastDailyBar.Value.TradeDate;

			if(_missingDataOptions == MissingBarOptions.FillPreviousOnline) {
				var lastChunk = Chunks.Last();
				// In online mode the fill runs up to the end of the last chunk. When that chunk is
				// open-ended, the end is Begin plus one year and two months.
				endRange = lastChunk.End ?? lastChunk.Begin.AddYears(1).AddMonths(2);
			}

			foreach (var chunk in Chunks) {
				if (previousChunk != null && ChunksAreConsecutive(previousChunk, chunk)) {
					prev = chunk.FillUsePrevious(previousChunk, prev, endRange.Value);
				} else {
					prev = chunk.FillUsePrevious(null, prev, endRange.Value);
				}
				previousChunk = chunk;
			}
		}

		private bool ChunksAreConsecutive(IHistoryChunk first, IHistoryChunk second)
		{
			// A missing chunk counts as consecutive, so the first chunk in a fill pass still takes
			// the empty seed sequence.
			if (first == null || second == null)
				return true;

			// A chunk with no End reaches up to today.
			DateTime firstEnd = first.End ?? DateTime.Today;
			DateTime secondEnd = second.End ?? DateTime.Today;

			firstEnd = new DateTime(firstEnd.Year, firstEnd.Month, firstEnd.Day);
			secondEnd = new DateTime(secondEnd.Year, secondEnd.Month, secondEnd.Day);

			var firstBegin = new DateTime(first.Begin.Year, first.Begin.Month, first.Begin.Day);
			var secondBegin = new DateTime(second.Begin.Year, second.Begin.Month, second.Begin.Day);

			// Chunks are adjacent when one ends the day before the other begins, in either order.
			// Times of day are dropped first, so a chunk ending at 23:00 still meets one beginning
			// the next morning at 00:00.
			return firstBegin.AddDays(-1).Equals(secondEnd) || secondBegin.AddDays(-1).Equals(firstEnd) || firstEnd.AddDays(1).Equals(secondBegin) || secondEnd.AddDays(1).Equals(firstBegin);
		}


		/// <summary>
		/// Relays the BarChanged event of live chunks for external subscribers.
		/// </summary>
		protected void OnBarChanged(IHistoryChunk sender, DateTime? date)
		{
			EventHelper.Fire(BarChanged, date);
		}


		/// <summary>
		/// Clears all chunks and then all the price bars.
		/// </summary>
		private void ClearStorage()
		{
			// Each chunk is unsubscribed before disposal so disposed chunks cannot call back into
			// this storage.
			foreach (var chunk in _chunks) {
				// Unsubscribe.

				if (chunk is ILiveChunk) {
					var c = chunk as ILiveChunk;
					c.BarChanged -= OnBarChanged;
				}
				if (chunk != null) {
					chunk.StorageChanged -= OnChunkStorageChanged;

					chunk.Dispose();
				}
			}

			// Make sure stuff is collected
			_chunks.Clear();
		}

		/// <summary>
		/// Clear all stored data.
		/// </summary>
		public void Dispose()
		{
			// After Dispose, _chunks is null, so a second Dispose does nothing. Count and Get
			// would fail if called afterwards.
			if (_chunks != null) {
				ClearStorage();
				_chunks = null;
			}
		}

		/// <summary>
		/// Gets the count of bars in the whole storage.
		/// </summary>
		public int Count {
			get { return _chunks.Sum(c => c.Count); }
		}

		/// <summary>
		/// Gets the datetime comparer to use on this storage.
		/// By default, this is a HistoryDateComparer, but sometimes you need to compare dates by only looking at the
		/// date part of the DateTime object.
		/// </summary>
		protected virtual IDateComparer DateComparer {
			get { return _dateComparer; }
		}

		/// <summary>
		/// Finds the small list chunk index given a target date.
		/// </summary>
		/// <param name="date">A date to look for #nullable</param>
		/// <returns></returns>
		protected int FindChunkIndexForDate(DateTime? date)
		{
			if (LastChunk == null)
				return -1;

			if (date == null) {
				// A null date is served only by the live chunk.
				return LastChunk.Current ? LastChunkIndex : -1;
			}

			// The live chunk has no End and answers for every date from its Begin onward, so it is
			// checked before the linear scan.
			if (LastChunk.Current && DateComparer.Compare(LastChunk.Begin, date.Value) <= 0) {
				return LastChunkIndex;
			}

			int count = _chunks.Count;
			for (int i = 0; i < count; i++) {
				var chunk = _chunks[i];
				if (DateComparer.FallsWithinRange(date.Value, chunk.Begin, chunk.End)) {
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Gets a bar for a given date in a chunk.
		/// </summary>
		/// <param name="date">Date to use as offset ssumes DateInputOption.Date</param>
		/// <param name="index">Count bars up from date.</param>
		/// <remarks>
		/// If index is zero and the given day is not found, the previous bar is returned (extrapolated).
		/// </remarks>
		public BarHolder Get(DateInput date, int? index)
		{
			if (date.Option == DateInputOption.None)
				return new BarHolder(BarFindResult.OutOfBounds);

			#region Get A Bar Given Date and Offset
// ReSharper disable RedundantAssignment
			// ReSharper disable once RedundantAssignment
			DateTime? dt = null;
			if (date.Option == DateInputOption.Date) {
				DateTime? d = date.Date;
				dt = d;
			}

			int chunkIndex = FindChunkIndexForDate(dt);
// ReSharper restore RedundantAssignment
			if (chunkIndex < 0) {
				// Data not there yet... must load. 
				DateTime? date8 = null;
				if (dt.HasValue)
					date8 = dt.Value;
				AddChunkForDate(date8);

				// A new chunk was only queued and chunkIndex is still negative. The method can
				// only continue below when every chunk is already ready.
				if (!Chunks.All(x => x.IsReady)) {
					return new BarHolder(BarFindResult.WaitingForData);
				}
				chunkIndex = FindChunkIndexForDate(dt);
				if (chunkIndex < 0) {
					return new BarHolder(BarFindResult.OutOfBounds);
				}
			}

			int barIndexInChunk = -1;
			// Loops until a bar is found; each pass either returns, or moves chunkIndex to an
			// earlier chunk when the bar is not in the current one.
			while(true) {
				if (_chunks[chunkIndex].IsReady) {
					barIndexInChunk = FindBarInChunk(_chunks[chunkIndex], dt);

					// A bar at the chunk's last index may still be earlier than the requested
					// date, so it is treated as a possible edge in the same way as a miss.
					if (barIndexInChunk == -1 || barIndexInChunk == (_chunks[chunkIndex].Count - 1)) {
						// If there's no bar with the given date, the previous
						// bar is extrapolated if eod = true. Otherwise if barIndexInChunk == -1
						// the search will be restarted in the previous chunk.

						// Check if we are at the edge
						if(barIndexInChunk == -1) {
							// An EOD chunk has no earlier data to fetch, so a miss here is out of
							// bounds.
							if (_chunks[chunkIndex].EOD == true) {
								return new BarHolder(BarFindResult.OutOfBounds);
							}
						}

						if (index == null && date.Option == DateInputOption.Date) {
							// Extra chunks are fetched only when the requested date lies outside
							// this chunk's range. A date that falls inside the chunk but has no
							// bar goes through the normal fallback instead.
							if (date.Date != null && !(DateComparer.Compare(_chunks[chunkIndex].Begin, date.Date.Value) > 0 && (_chunks[chunkIndex].End == null || DateComparer.Compare(_chunks[chunkIndex].End.Value, date.Date.Value) < 0))) {
								if ((_missingDataOptions != MissingBarOptions.SkipDay) && (_missingDataOptions != MissingBarOptions.SkipDayOnline)) {
									// Adjacent data is needed when no bar was found, or when the
									// last bar in the chunk is earlier than the requested date.
									// The fill policy decides which neighbours to load.
									if (barIndexInChunk == -1 || (barIndexInChunk == _chunks[chunkIndex].Count - 1 && _chunks[chunkIndex] [barIndexInChunk].TradeDate.HasValue && DateComparer.Compare(_chunks[chunkIndex] [barIndexInChunk].TradeDate.Value, date.Date.Value) < 0) ) {
										// A chunk with no End is the open-ended live chunk, so no
										// next span is requested for it.
										var prevChunkI = _chunkSource.GetPrevChunkTimeSpan(_chunks[chunkIndex]);
										var nextChunkI = _chunks[chunkIndex].End != null ? _chunkSource.GetNextChunkTimeSpan(_chunks[chunkIndex]) : null;
										switch (_missingDataOptions) {
											case MissingBarOptions.Interpolate:
											case MissingBarOptions.InterpolateTradedDays:
											case MissingBarOptions.InterpolateOnline:
												AddChunkForDate(prevChunkI.Item1);
												if (nextChunkI != null)
													AddChunkForDate(nextChunkI.Item1);
												break;
											case MissingBarOptions.FillNext:
												if (nextChunkI != null)
													AddChunkForDate(nextChunkI.Item1);
												break;
											case MissingBarOptions.FillPrevious:
											case MissingBarOptions.FillPreviousOnline:
												AddChunkForDate(prevChunkI.Item1);
												break;
										}
										// WaitingForData is returned after queuing the fetch.
										// Callers retry once OnChunkStorageChanged reports that
										// the new chunks are ready.
										return new BarHolder(BarFindResult.WaitingForData);
									}
								} else {
									if (barIndexInChunk == -1) {
										return new BarHolder(BarFindResult.EmptyDate);
									}
								}
							}
						}

						if (barIndexInChunk == -1) {
							int prevChunk = _chunkSource.GetPrevChunkIndex(_chunks, chunkIndex);
							if (prevChunk < 0) {
								// No chunk would cover our dates, we must load

								var prevChunkI = _chunkSource.GetPrevChunkTimeSpan(_chunks[chunkIndex]);
								AddChunkForDate(prevChunkI.Item1);
								return new BarHolder(BarFindResult.WaitingForData);
							}

							chunkIndex = prevChunk;
						}
					} 
				} else {
					return new BarHolder(BarFindResult.WaitingForData);
				}

				if (barIndexInChunk != -1)
					break;
			}

			// If no index was specified, then we want for data on the given date (be aware
			// that the date on a daily bar is already normalized).

			if (index == null && date.Option == DateInputOption.Date) {
				return FindExactBarInChunk(_chunks[chunkIndex], date.Date.Value);
			}

		    int barIndex = index ?? 0;
		    // If we want previous bars then we must also make sure that the previous days are trading days, 
			// AND NOT TODAY (we don't show today's data).
			if (date.Option == DateInputOption.NotToday) {
				// Uses the bar found for the date. If the filter marks that bar's date, the offset
				// is moved back by one.
				var curBar = _chunks[chunkIndex][barIndexInChunk];
				if (_noTodayDataFilter(curBar.TradeDate)) {
					--barIndex;
				}
			}

			return FindBar(chunkIndex, barIndexInChunk, barIndex);
			#endregion
		}

		/// <summary>
		/// Searches for an exact bar inside a chunk. If there's no daily bar, or the previous bar is not the requested date
		/// a BarHolder with null is returned.
		/// </summary>
		protected BarHolder FindExactBarInChunk(IHistoryChunk chunk, DateTime date)
		{
			// A result of -1 means no exact match. In FillPreviousOnline mode the last bar is
			// returned when it predates the requested date.
			int findIndex = chunk.BinarySearch(0, chunk.Count, date, FindExactBarInChunkComparison);
			if (findIndex == -1) {
				// This assumes the chunk has at least one bar.
				var lastBar = chunk[chunk.Count-1];
				if (_missingDataOptions == MissingBarOptions.FillPreviousOnline) {
					if (lastBar.TradeDate.HasValue && lastBar.TradeDate.Value < date) {
						return new BarHolder(chunk, chunk.Count - 1);
					}
				}
				return new BarHolder(BarFindResult.EmptyDate);
			} else {
				return new BarHolder(chunk, findIndex);
			}
		}

		private int FindExactBarInChunkComparison(HistoryBar bar, DateTime dateTime)
		{
			return DateComparer.Compare(bar.TradeDate.Value, dateTime);
		}

		/// <summary>
		/// Finds an index of a bar in the given chunk, according to the comparer of this instance.
		/// If the dateTime parameter is null, the last bar in the chunk is returned.
		/// </summary>
		protected int FindBarInChunk(IHistoryChunk chunk, DateTime? dateTime)
		{
			// The last bar in the chunk is taken as the most recent one available.
			if (dateTime == null) {
				// Speciale case: if date is null, we want a bar for today (or the most recent bar available).
				// If EOD is true, this is obviously zero. If it's not true, then there are no bars on this chunk.
				return chunk.Count == 0 ? -1 : chunk.Count - 1;
			}

			// UpperBound with a <= condition gives the last bar on or before the date, matching
			// the lookup of a bar for a given day.
			return chunk.UpperBound(0, chunk.Count, dateTime, FindBarInChunkCondition);
		}

		private bool FindBarInChunkCondition(HistoryBar bar, DateTime? dateTime)
		{
			return DateComparer.Compare(bar.TradeDate.Value, dateTime.Value) <= 0;
		}


		/// <summary>
		/// Gets a bar for the given bar index offset in a given chunk.
		/// </summary>
		protected BarHolder FindBar(int chunkIndex, int barIndex, int index)
		{
			// Find the chunk and the bar inside the chunk.
			int currentBarIndex = barIndex;
			int cIndex = index;
			for (; ; ) {
				var chunk = _chunks[chunkIndex];

				// Data can be added on the fly in explicit chunk
				// source providers, which means patching the order
				// of chunks.

				if (!chunk.IsReady) {
					return new BarHolder(BarFindResult.WaitingForData);
				}

				// cIndex is the offset still to walk. After crossing into another chunk it is
				// re-based so the walk continues from that chunk's edge.
				currentBarIndex += cIndex;
				if (currentBarIndex >= 0) {
					if (currentBarIndex < chunk.Count) {
						if (chunk[currentBarIndex].TradeDate.HasValue) {
							return new BarHolder(chunk, currentBarIndex);
						} else {
							return new BarHolder(BarFindResult.EmptyDate);
						}
					} else {
						// Find a chunk for the next set of prices, according to the implemented rule of the provider
						chunkIndex = _chunkSource.GetNextChunkIndex(_chunks, chunkIndex);

						if (chunkIndex == -1) {
							// No chunk could provide our stuff. If there's no
							// current chunk, then there's nothing more we need to do,
							// this is a valid call but there's no data.

							if (chunk.Current) {
								return new BarHolder(BarFindResult.OutOfBounds);
							} else {
								// No data for today yet.
								AddChunkForDate(_chunkSource.GetNextChunkTimeSpan(chunk).Item1);
								return new BarHolder(BarFindResult.WaitingForData);
							}
						}

							// The bars left over past the end of this chunk carry into the next
							// chunk, starting at its first bar. With Count 10 and currentBarIndex
							// 12, the walk resumes at index 2 of the next chunk.
							cIndex = currentBarIndex - (chunk.Count);
							currentBarIndex = 0;
					}
				} else {
					if (chunk.EOD == true)
						return new BarHolder(BarFindResult.OutOfBounds);

					chunkIndex = _chunkSource.GetPrevChunkIndex(_chunks, chunkIndex);
					if (chunkIndex == -1) {
						AddChunkForDate(_chunkSource.GetPrevChunkTimeSpan(chunk).Item1);
						return new BarHolder(BarFindResult.WaitingForData);
					}

					// Starts from the last bar of the previous chunk. With currentBarIndex -3 the
					// remaining offset is -2, which lands on Count-3 of that chunk.
					cIndex = currentBarIndex + 1;
					currentBarIndex = _chunks[chunkIndex].Count - 1;
				}
			}
		}


		/// <summary>
		/// Used for fetching more data related to this instance, so when a scroll bar is moved to the beginning of data, more is automatically available.
		/// </summary>
		internal void FetchMoreData()
		{
			// Older data is fetched only when the earliest chunk has loaded and is not marked EOD,
			// which marks the start of history.
			if (_chunks.Count > 0 && _chunks[0].IsReady && _chunks[0].EOD != true) {
				var chunk = _chunkSource.GetPrevChunkTimeSpan(_chunks[0]);
				AddChunkForDate(chunk.Item1);
			}
		}

		#region ICanBeProbed Members

		/// <summary>
		/// Registers the instance in a probing kernel.
		/// </summary>
		public void Register()
		{
		}

		public IEnumerable<string> Probe(string param)
		{
			// Split on spaces: word 3 selects the probe, word 4 selects list or dump. Words 1 and
			// 2 are echoed in the dump summary.
			var pms = param.Split(" ".ToCharArray());

			if (pms.Length >= 4) {
				switch (pms[3]) {
					case "chunks":
						if (pms.Length >= 5) {
							if (pms[4] == "list")
								return ListAllChunks();
							if (pms[4] == "dump")
								return DumpAllChunks(pms);
						} else {
							return ListAllChunks();
						}
						break;
				}
			}

			return new[] { string.Format("probe for: {0} not available", param) };
		}

		private IEnumerable<string> DumpAllChunks(string[] args)
		{
			var lst = new List<string>();

			int cnt = 0, barCnt = 0;
			foreach (var chunk in _chunks) {
				var s = string.Format("---- {0}   {1} - {2} ----",
					cnt++, chunk.Begin.ToShortDateString(), chunk.End.HasValue ? chunk.End.Value.ToShortDateString() : "*");
				lst.Add(s);
				for (int i = 0; i < chunk.Count; i++) {
					string str = string.Format(chunk[i].ToString());
					lst.Add(str);
					++barCnt;
				}
			}

			string counts = string.Format("{0} ({1}), {2} bars in {3} chunks", args[2], args[1], barCnt, cnt);
			lst.Add(counts);

			return lst;
		}

		private IEnumerable<string> ListAllChunks()
		{
			var lst = new List<string>();

			int cnt = 0;
			foreach (var chunk in _chunks) {
				var s = string.Format("{0}   {1} - {2}",
					cnt++, chunk.Begin.ToShortDateString(), chunk.End.HasValue ? chunk.End.Value.ToShortDateString() : "*");
				lst.Add(s);
			}

			return lst;
		}

		public string ProbeName {
			get { return _symbol.SerializeIntoString(';', ':'); }
		}
		#endregion
	}
}
