/*
 * Presents a live, growing bar collection as a history chunk and keeps it in step through
 * ListChanged events. A Reset counts the leading bars dated before Begin and sets an identity
 * source-to-slot mapping; additions and edits refresh the first and last bars and raise storage or
 * BarChanged notifications. The fill methods walk each day from Begin, build a day-by-day copy and
 * record which copy slots each source bar produced, so a later edit to that bar reaches every slot
 * it feeds. Count and the indexer read the copy once it exists, else the source past the offset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Storm
{
	internal class LiveChunk<T> : BaseHistoryChunk, ILiveChunk where T : class, IDisposable, IIndexedQuery<HistoryBar>, IBindingList, IEnumerable<HistoryBar>, IDownloadStatus
	{
		/// <summary>
		/// Raised with the TradeDate of each changed slot, or of the source bar when no filled copy
		/// exists.
		/// </summary>
		public event Action<IHistoryChunk, DateTime?> BarChanged;

		public override bool FixAggregatedData
		{
			get
			{
				return _fixAggregatedData;
			}
		}

		private T _collection;
		protected int _offset;
		private bool _fixAggregatedData;

		/// <summary>
		/// Captured at construction; bars dated before it that arrive within 30 seconds of it are
		/// reported as an initial update rather than a size change.
		/// </summary>
		private DateTime _initTime = DateTime.UtcNow;

		protected LiveChunk(T collection, IChunkData data, bool fixAggregatedData)
			: base(data)
		{
			_collection = collection;
			_collection.ListChanged += OnCollectionChanged;
			_fixAggregatedData = fixAggregatedData;
		}

		/// <summary>
		/// Null until a fill method runs; while null, Count, the indexer and ItemChanged use the
		/// source collection directly.
		/// </summary>
		protected List<HistoryBar> _filledCollection;

		/// <summary>
		/// Indexed by source bar position; each entry lists the slots that bar was copied into, in
		/// the filled copy if one exists, else in the source.
		/// </summary>
		protected List<List<int>> _mappingCollection;

		/// <summary>
		/// Set once Interpolate runs; from then on a change to a bar that maps to more than one
		/// slot is copied into its own slot only and the rest is re-interpolated.
		/// </summary>
		private bool _interpolate;

		private void OnCollectionChanged(object sender, ListChangedEventArgs ev)
		{
			switch (ev.ListChangedType)
			{
				case ListChangedType.Reset:
					if (_collection != null)
					{
						// Counts leading bars up to the first with a TradeDate on or after Begin;
						// bars with no TradeDate also count. Dates of the 1st, 2nd and 3rd with
						// Begin on the 2nd give an offset of 1.
						_offset = 0;
						for (int i = 0; i < Collection.Count; i++)
							if (Collection[i].TradeDate.HasValue && Collection[i].TradeDate.Value >= Begin)
								break;
							else
								++_offset;

						// Each source bar maps to itself; _filledCollection is not cleared here,
						// so a copy made earlier keeps serving Count and the indexer.
						_mappingCollection = new List<List<int>>();
						for (int i = 0; i < Collection.Count; ++i)
							_mappingCollection.Add(new List<int>() { i });

						_firstDailyBar = _collection.FirstOrNull();
						_lastDailyBar = _collection.LastOrNull();

						if (Collection.Count == 0)
							CheckEOD(StorageChangeType.Reset);
						else
						{
							_isReady = true;
							FireStorageChange(StorageChangeType.Reset);
						}
					}
					break;
				case ListChangedType.ItemAdded:
					// Only an append at the end is handled; an insert elsewhere is ignored.
					if (_collection != null && Collection.Count == ev.NewIndex + 1)
					{
						var bar = _collection.Last();
						_lastDailyBar = bar;
						if (_filledCollection != null)
							_filledCollection.Add(bar);
						// The new bar's slot is the last one in the filled copy when that exists,
						// otherwise its own source index.
						_mappingCollection.Add(new List<int>() { _filledCollection != null ? _filledCollection.Count - 1 : Collection.Count - 1 });
						if (bar.TradeDate.HasValue && bar.TradeDate.Value < _initTime && (DateTime.UtcNow - _initTime) < TimeSpan.FromSeconds(30))
						{
							FireStorageChange(StorageChangeType.SizeChangedInitialUpdate);
						}
						else
							FireStorageChange(StorageChangeType.SizeChanged);
					}
					break;
				case ListChangedType.ItemChanged:
					// Edits reach the slots only when a filled copy exists; without one, the
					// change becomes a single BarChanged for the source bar if its index is in
					// range.
					if (_collection != null && _filledCollection != null)
					{
						if (ev.NewIndex == _collection.GetCount() - 1)
							_lastDailyBar = _collection.Last();
						if (ev.NewIndex == 0)
						{
							_firstDailyBar = _collection.First();
							FireStorageChange(StorageChangeType.Reset);
						}
						var mappedIndices = _mappingCollection[ev.NewIndex];
						if (_filledCollection != null)
						{

							// Before interpolation, or for a bar owning a single slot, every
							// mapped slot takes the new prices and volume but keeps its own
							// TradeDate.
							if (!_interpolate || (_interpolate && mappedIndices.Count == 1))
							{
								mappedIndices.ForEach(x =>
													  {
														  _filledCollection[x] = new HistoryBar
														  {
															  Volume = Collection[ev.NewIndex].Volume,
															  High = Collection[ev.NewIndex].High,
															  Low = Collection[ev.NewIndex].Low,
															  Close = Collection[ev.NewIndex].Close,
															  Open = Collection[ev.NewIndex].Open,
															  OpenInterest = Collection[ev.NewIndex].OpenInterest,
															  Weight = Collection[ev.NewIndex].Weight,
															  TradeDate = _filledCollection[x].TradeDate.Value

														  };
														  // Up to 10 slots raise one BarChanged each; more
														  // than 10 are announced by a single Reset after the
														  // loop instead.
														  if (mappedIndices.Count <= 10)
															  BarChanged.Fire(this, _filledCollection[x].TradeDate);

													  });
								if (mappedIndices.Count > 10)
								   FireStorageChange(StorageChangeType.Reset);
							}
							else
							{
								// The bar's own slot is the one with its date; the span is then
								// re-interpolated around the new values.
								_filledCollection[mappedIndices.First(x => _filledCollection[x].TradeDate?.Date == Collection[ev.NewIndex].TradeDate?.Date)] = Collection[ev.NewIndex];
								// Rebuilds the slots between the span's first and last mapped slot
								// from their current values.
								DoInterpolate(_filledCollection, mappedIndices);
								if (mappedIndices.Count <= 10)
									mappedIndices.ForEach(x => BarChanged.Fire(this, _filledCollection[x].TradeDate));
								else
									FireStorageChange(StorageChangeType.Reset);
							}
						}
						
					}

					else if (_filledCollection == null)
						if (ev.NewIndex < Collection.Count && ev.NewIndex >= 0)
							BarChanged.Fire(this, Collection[ev.NewIndex].TradeDate);

					break;
			}
		}

		/// <summary>
		/// Linear fill between the first and last mapped slots, which stay as they are. Example:
		/// mapped slots {4,5,6,7} give numOfElem 3; with Close 10 at 4 and 16 at 7 the step is 2,
		/// so 5 gets 12 and 6 gets 14. Missing values count as 0 for the delta.
		/// </summary>
		private void DoInterpolate(List<HistoryBar> filledCollection, List<int> mappedIndices)
		{
			var st = filledCollection[mappedIndices.First()];
			var fin = filledCollection[mappedIndices.Last()];
			var numOfElem = mappedIndices.Count - 1;
			double deltaOpen = ((fin.Open ?? 0) - (st.Open ?? 0)) / numOfElem;
			double deltaClose = ((fin.Close ?? 0) - (st.Close ?? 0)) / numOfElem;
			double deltaHigh = ((fin.High ?? 0) - (st.High ?? 0)) / numOfElem;
			double deltaLow = ((fin.Low ?? 0) - (st.Low ?? 0)) / numOfElem;
			double deltaOi = ((fin.OpenInterest ?? 0) - (st.OpenInterest ?? 0)) / numOfElem;
			double deltaVol = ((fin.Volume ?? 0) - (st.Volume ?? 0)) / numOfElem;

			var abs_st = st;
			var abs_date = st.TradeDate.Value.AddDays(1d);

			for (int i = 1; i < mappedIndices.Count - 1; i++)
			{
				// Dates run on from the first slot's date, one day per slot, whatever the slots
				// held before. OpenInterest and Volume are truncated to long at each step and the
				// next step adds to the truncated value: from 10 with a delta of 0.5, every
				// interior slot gets 10. Null prices stay null.
				abs_st = new HistoryBar
				   {
					   Close = abs_st.Close + deltaClose,
					   Open = abs_st.Open + deltaOpen,
					   High = abs_st.High + deltaHigh,
					   Low = abs_st.Low + deltaLow,
					   OpenInterest = (long)(abs_st.OpenInterest + deltaOi),
					   Volume = (long)(abs_st.Volume + deltaVol),
					   Weight = abs_st.Weight,
					   TradeDate = abs_date
				   };


				filledCollection[mappedIndices[i]] = abs_st;
				abs_date = abs_date.AddDays(1d);
			}
		}


		/// <summary>
		/// Unsubscribes before disposing and clears the field, so a second call does nothing.
		/// </summary>
		public override void Dispose()
		{
			if (_collection != null)
			{
				_collection.ListChanged -= OnCollectionChanged;
				_collection.Dispose();
				_collection = null;
			}
		}

		protected IIndexedQuery<HistoryBar> Collection { get { return _collection; } }

		#region IHistoryChunk info

		public override bool Current { get { return true; } }

		/// <summary>
		/// The source path subtracts _offset and a filled copy already starts at Begin, so the
		/// count covers only bars at or after Begin.
		/// </summary>
		public override int Count { get { return _filledCollection != null ? _filledCollection.Count : Collection.Count - _offset; } }

		/// <summary>
		/// Without a filled copy, index 0 is the first source bar after the offset, the first at or
		/// after Begin.
		/// </summary>
		public override HistoryBar this[int index] { get { return _filledCollection != null ? _filledCollection[index] : Collection[index + _offset]; } }

		#endregion

		#region Methods for filling missing dates

		/// <summary>
		/// Walks each day from Begin to lastDate. A day with a source bar copies that bar; a day
		/// without one copies the last bar seen, starting from the previous chunk's last bar, and
		/// is mapped to the preceding source bar. Days before the first source bar get a slot only
		/// if the previous chunk has a last bar, and that slot stays unmapped.
		/// </summary>
		public override IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
		{
			if (!IsReady || lastDate < Begin)
				return EmptyEnumerable<HistoryBar>.Value;

			HistoryBar? absLast = previous == null ? (HistoryBar?)null : previous.LastDailyBar;
			var date = Begin;
			var pastTime = DateTime.Today;
			_mappingCollection = new List<List<int>> { new List<int> { 0 } };

			int nCollection = 0;
			var filledCollection = new List<HistoryBar>();
			do
			{
				if (nCollection < Collection.Count && Collection[nCollection].TradeDate.HasValue)
					pastTime = new DateTime(Collection[nCollection].TradeDate.Value.Year, Collection[nCollection].TradeDate.Value.Month
						, Collection[nCollection].TradeDate.Value.Day );
				if (pastTime.Equals(date))
				{
					absLast = nCollection < Collection.Count ? (HistoryBar?)Collection[nCollection] : absLast;
					if (absLast.HasValue)
						filledCollection.Add(BaseHistoryChunk.MakeNewHistoryBar(absLast, date));
					_mappingCollection.Add(new List<int>());
					_mappingCollection[nCollection].Add(filledCollection.Count - 1);
					++nCollection;
					date = date.AddDays(1d);
				}
				else
				{

					if (absLast.HasValue)
					{
						filledCollection.Add(BaseHistoryChunk.MakeNewHistoryBar(absLast, date));
						if (nCollection - 1 >= 0)
							_mappingCollection[nCollection - 1].Add(filledCollection.Count - 1);
					}
					date = date.AddDays(1d);
				}

			} while (date.CompareTo(lastDate) <= 0);

			// The filter is deferred over the stored list, so each enumeration re-reads it,
			// including later edits made by the change handler.
			var validList = filledCollection.Where(IsDailyBarValid);
			_firstDailyBar = QuadeRex.Collections.EnumerableExtensions.FirstOrNull(validList);
			_lastDailyBar = QuadeRex.Collections.EnumerableExtensions.LastOrNull(validList);
			_filledCollection = filledCollection;
			// Returns the last 7 valid bars; Skip with a negative count skips nothing, so 5 valid
			// bars are all returned.
			return validList.Skip(validList.Count() - 7);
		}

		/// <summary>
		/// Fills each gap backward with the next source bar: days collect in that bar's mapping
		/// entry until its date is reached, then one copy per collected day is added. A bar on the
		/// 2nd and the next on the 5th give three copies of the later bar, dated the 3rd, 4th and
		/// 5th. Days after the last source bar, up to today, are mapped but get no copy.
		/// </summary>
		public override IEnumerable<HistoryBar> FillUseNext(IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			if (!IsReady)
				return EmptyEnumerable<HistoryBar>.Value;

			DateTime absDate = Begin;
			var pastTime = DateTime.Today;

			_mappingCollection = new List<List<int>> { new List<int>() };
			int backupI = 0;
			int indexC = 0;
			// This local shadows the field, which keeps its old value until the assignment after
			// the loop.
			var _filledCollection = new List<HistoryBar>();

			do
			{
				_mappingCollection[backupI].Add(indexC++);
				if (backupI < Collection.Count)
				{
					if (Collection[backupI].TradeDate.HasValue)
						pastTime = new DateTime(Collection[backupI].TradeDate.Value.Year, Collection[backupI].TradeDate.Value.Month
						, Collection[backupI].TradeDate.Value.Day);
				}
				if (pastTime.Equals(absDate))
				{
					DateTime absolute = absDate.AddDays(-_mappingCollection[backupI].Count + 1);
					if (backupI < Collection.Count)
					{
						HistoryBar bar = Collection[backupI];
						foreach (var item in _mappingCollection[backupI])
						{
							_filledCollection.Add(BaseHistoryChunk.MakeNewHistoryBar(bar, absolute));
							absolute = absolute.AddDays(1d);
						}


					}
					++backupI;
					_mappingCollection.Add(new List<int>());
				}
				absDate = absDate.AddDays(1d);
			} while (absDate.CompareTo(DateTime.Today) <= 0);

			var validList = _filledCollection.Where(IsDailyBarValid);
			_firstDailyBar = QuadeRex.Collections.EnumerableExtensions.FirstOrNull(validList);
			_lastDailyBar = QuadeRex.Collections.EnumerableExtensions.LastOrNull(validList);
			this._filledCollection = _filledCollection;
			// Returns the first 7 valid bars, where the other fills return the last 7.
			return validList.Take(7);
		}

		/// <summary>
		/// Collects each gap's days in the next source bar's mapping entry as FillUseNext does, but
		/// fills them through interpolateFunction, running from the last bar added to the new bar,
		/// then adds the bar itself. It also sets _interpolate, which changes how later edits are
		/// applied.
		/// </summary>
		private IEnumerable<HistoryBar> Interpolate(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars, Func<HistoryBar, HistoryBar, int, IEnumerable<HistoryBar>> interpolateFunction)
		{
			if (!IsReady)
				return EmptyEnumerable<HistoryBar>.Value;

			_interpolate = true;

			var absLast = previous == null ? (HistoryBar?)null : previous.LastDailyBar;
			var absLastNext = next == null ? (HistoryBar?)null : next.FirstDailyBar;

			_mappingCollection = new List<List<int>> {new List<int>()};

			var absDate = Begin;
			var backupI = 0;
			int indexC = 0;
			var filledCollection = new List<HistoryBar>();
			var pastTime = DateTime.Today;
			do
			{
				_mappingCollection[backupI].Add(indexC++);
				if (backupI < Collection.Count)
				{
					if (Collection[backupI].TradeDate.HasValue)
						pastTime = new DateTime(Collection[backupI].TradeDate.Value.Year, Collection[backupI].TradeDate.Value.Month
						, Collection[backupI].TradeDate.Value.Day);
				}
				if (pastTime.Equals(absDate))
				{
					if (filledCollection.Count >= 0)
					{
						// The start point is the last bar already filled, or before any, the
						// previous chunk's last bar. With neither, the first source bar is added
						// as it is and no gap is filled before it.
						absLast = filledCollection.Count > 0 ? (HistoryBar?)filledCollection[filledCollection.Count - 1] : absLast;
						if (filledCollection.Count == 0 && backupI == 0 && Collection.Count != 0 && !absLast.HasValue)
							filledCollection.Add(Collection[backupI]);
					}
					if (absLast.HasValue)
					{
						if (backupI < Collection.Count)
						{
							// The last argument is the number of gap days: the entry's slot count
							// less the bar's own slot.
							filledCollection.AddRange(interpolateFunction(absLast.Value, Collection[backupI], _mappingCollection[backupI].Count - 1));
							filledCollection.Add(Collection[backupI]);
							// After a gap, the two bars around it share one merged slot list, so
							// an edit to either re-interpolates the whole span. Bars on the 2nd
							// (slot 0) and the 5th (slots 1 to 3) both end up mapped to 0, 1, 2
							// and 3.
							if (backupI > 0 && _mappingCollection[backupI].Count > 1)
							{
								for (int i = 0; i < _mappingCollection[backupI].Count; ++i)
									_mappingCollection[backupI - 1].Add(_mappingCollection[backupI][i]);
								_mappingCollection[backupI].Clear();
								_mappingCollection[backupI].AddRange(_mappingCollection[backupI - 1]);
							}
						}
					}
					++backupI;
					_mappingCollection.Add(new List<int>());
				}
				absDate = absDate.AddDays(1d);
			} while (absDate.CompareTo(DateTime.Today) <= 0);


			var validList = filledCollection.Where(IsDailyBarValid);
			_firstDailyBar = QuadeRex.Collections.EnumerableExtensions.FirstOrNull(validList);
			_lastDailyBar = QuadeRex.Collections.EnumerableExtensions.LastOrNull(validList);
			_filledCollection = filledCollection;
			return validList.Skip(validList.Count() - 7);
		}

		/// <summary>
		/// The three interpolating fills share Interpolate's walk and mapping and differ only in
		/// the gap-filling function passed in.
		/// </summary>
		public override IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return Interpolate(previous, next, lastBars, BaseHistoryChunk.InterpolateBarsWithWeekends);
		}

		public override IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return Interpolate(previous, next, lastBars, BaseHistoryChunk.InterpolateTradedDaysBars);
		}

		public override IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return Interpolate(previous, next, lastBars, BaseHistoryChunk.InterpolateBarsSkipWeekends);
		}

		#endregion

		/// <summary>
		/// Ignored: the first and last bars are set from the source collection and by the fill
		/// methods.
		/// </summary>
		public override void SetFirstBar(HistoryBar? bar)
		{
		}

		public override void SetLastBar(HistoryBar? bar)
		{
		}
	}

	internal class HistoryLiveChunk : LiveChunk<LiveCollectionQueryResult<KnownFields, DateTime?, HistoryBar>>
	{
		public HistoryLiveChunk(LiveCollectionQueryResult<KnownFields, DateTime?, HistoryBar> query, IChunkData data, bool fixAggregatedData)
			: base(query, data, fixAggregatedData)
		{
		}
	}

	/// <summary>
	/// Every fill returns an empty sequence and leaves the chunk's bars as they are.
	/// </summary>
	internal class IntradayChunk : HistoryChunk
	{
		public IntradayChunk(AsyncQueryResult<HistoryBar> query, Func<IEnumerable<HistoryBar>, IEnumerable<HistoryBar>> collectionProcessor, IChunkData data)
			: base(query, collectionProcessor, data, false)
		{
		}

		public override IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillUseNext(IHistoryChunk previous, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}
	}

	/// <summary>
	/// Its fills return nothing and never build a filled copy, so Count and the indexer read the
	/// source past the offset, and edits raise BarChanged directly.
	/// </summary>
	internal class IntradayLiveChunk : HistoryLiveChunk
	{
		public IntradayLiveChunk(LiveCollectionQueryResult<KnownFields, DateTime?, HistoryBar> query, IChunkData data)
			: base(query, data, false)
		{
		}

		public override IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillUseNext(IHistoryChunk previous, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}

		public override IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk previous, IHistoryChunk next, IEnumerable<HistoryBar> lastBars)
		{
			return EmptyEnumerable<HistoryBar>.Value;
		}
	}
}
