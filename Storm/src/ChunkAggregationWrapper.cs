/*
 * Presents an ILiveChunk of history bars as a coarser series. Consecutive bars whose trade dates
 * round to the same value under the supplied function are merged into one bar, and Count and the
 * indexer expose only these merged bars. Dates, readiness and EOD state are read straight from the
 * wrapped chunk. RecalculateEverything rebuilds the whole list from neighbour bars plus the
 * wrapped chunk's bars, and saves the last group's running sums before its newest bar in the _prev
 * fields, which RecalculateOnLastBarChanged reuses to rebuild only the final merged bar. The Fill
 * methods let the wrapped chunk fill gaps, rebuild silently, and can write a merged edge bar back
 * into the neighbouring chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo;
using QuadeRex;
using Ellevo.Data;

namespace Storm
{
	class ChunkAggregationWrapper : ILiveChunk<HistoryBar>
	{
		/// <summary>
		/// Source of the raw bars; Dispose sets it to null, so members that delegate to it cannot
		/// be used afterwards.
		/// </summary>
		ILiveChunk<HistoryBar> _liveChunk;
		/// <summary>
		/// Maps a raw trade date to its group key; only bars that are adjacent in the combined list
		/// and share a key are merged, so a key that reappears after another key starts a new
		/// group.
		/// </summary>
		readonly Func<DateTime, DateTime> _roundDate;
		readonly AggregationMethods _aggregationMethods;
		readonly bool _skipWeekendsWhenAggregating;

		/// <summary>
		/// Running values of the last group as they stood before its newest bar was added;
		/// _prevBarCount stays 0 while that group holds a single bar.
		/// </summary>
		double _prevOpen;
		double _prevSumHigh;
		double _prevSumLow;
		double _prevSumClose;
		/// <summary>
		/// Becomes null once any bar in the group has no Weight, because lifted addition with null
		/// yields null; averages then divide by the bar count instead.
		/// </summary>
		double? _prevWeightDenominator;
		int _prevBarCount;
		long _prevVolume;
		long _prevOpenInterest;
		Date? _prevExpirationDate;
		Date? _prevDisplayDate;

		public ILiveChunk<HistoryBar> LiveChunk
		{
			get { return _liveChunk; }
		}

		/// <summary>
		/// Merged bars in input order, the only data Count and the indexer read.
		/// </summary>
		readonly List<HistoryBar> _aggregatedBars = new List<HistoryBar>();


		public ChunkAggregationWrapper(ILiveChunk<HistoryBar> liveChunk, Func<DateTime, DateTime> roundDate, AggregationMethods aggregationMethods, bool skipWeekendsWhenAggregating)
		{
			_liveChunk = liveChunk;
			_roundDate = roundDate;
			// With no methods supplied, highs and lows are merged as maximum and minimum rather
			// than averaged.
			_aggregationMethods = aggregationMethods ?? new AggregationMethods { HighLowMethod = HighLowAggregationMethod.ForFactSeries };
			_skipWeekendsWhenAggregating = skipWeekendsWhenAggregating;

			_liveChunk.StorageChanged += OnStorageChanged;
			_liveChunk.BarChanged += OnBarChanged;

			// While the chunk is not ready the merged list stays empty until a StorageChanged
			// event arrives with the chunk ready.
			if (_liveChunk.IsReady)
				RecalculateEverything();
		}

		void OnBarChanged(IHistoryChunk<HistoryBar> sender, DateTime? date)
		{
			// Only a change to the wrapped chunk's current last bar is handled incrementally; any
			// other date, or an empty chunk, forces a full rebuild.
			if (_liveChunk.Count != 0 && _liveChunk[_liveChunk.Count - 1].TradeDate.Equals(date))
				RecalculateOnLastBarChanged();
			else
				RecalculateEverything();
		}

		void OnStorageChanged(IHistoryChunk<HistoryBar> sender, StorageChangeType type)
		{
			if (_liveChunk.IsReady)
				RecalculateEverything();
		}

		/// <summary>
		/// The Fill methods pass false so the rebuild raises no Reset event.
		/// </summary>
		void RecalculateEverything(bool report = true)
		{
			_aggregatedBars.Clear();
			int averagingBarCount = 0;

			DateTime lastTradeDate = DateTime.MinValue;
			double open = 0;
			double sumHigh = 0;
			double sumLow = 0;
			double sumClose = 0;
			double lastClose = 0;
			long sumVolume = 0;
			long openInterest = 0;
			double? weightDenominator = null;

			_prevOpen = _prevSumClose = _prevSumLow = _prevSumHigh = 0;
			_prevVolume = _prevOpenInterest = 0;
			_prevBarCount = 0;
			_prevWeightDenominator = null;

			var allBars = new List<HistoryBar>();
			for (int i = 0; i < _liveChunk.Count; i++)
				allBars.Add(_liveChunk[i]);
			// Union drops duplicate bars and keeps first-seen order (neighbour bars before, chunk
			// bars, neighbour bars after), so a bar present in both lastBars and the chunk is
			// counted once.
			var fullList = _barsBefore.Union(allBars).Union(_barsAfter).ToList();
			Date? expirationDate = null;
			foreach (var bar in fullList)
			{

				// protection from nullable operators
				if (!bar.TradeDate.HasValue)
					continue;


				// Weekend bars are dropped entirely, so they neither start nor extend a group.
				if (_skipWeekendsWhenAggregating && !bar.TradeDate.Value.IsWeekday())
					continue;

				// read current data from bar
				DateTime curBarDate = _roundDate(bar.TradeDate.Value);
				// A missing high or low falls back to the close. Weight scales high and low only
				// under ForFutureSeries, and scales close only when close is averaged rather than
				// taken from the last bar.
				double? high = bar.High ?? bar.Close;
				double? weightedHigh = high*((bar.Weight.HasValue &&
				                             _aggregationMethods.HighLowMethod == HighLowAggregationMethod.ForFutureSeries)
					                             ? bar.Weight : 1);
				double? low = bar.Low ?? bar.Close;
				double? weightedLow = low * ((bar.Weight.HasValue &&
				                             _aggregationMethods.HighLowMethod == HighLowAggregationMethod.ForFutureSeries)
					                             ? bar.Weight
					                             : 1);
				double? close = bar.Close;
				double? weightedClose = close * ((bar.Weight.HasValue &&
				                                 _aggregationMethods.CloseMethod != CloseAggregationMethod.OnDateBar)
					                                 ? bar.Weight
					                                 : 1);
				
				// Aggregation count - number of averaging bars
				if (averagingBarCount == 0)
				{
					// this is first bar and aggregation have not yet begun
					lastTradeDate = curBarDate;
					open = bar.Open.GetValueOrDefault();
					sumHigh = weightedHigh.GetValueOrDefault();
					sumLow = weightedLow.GetValueOrDefault();
					sumClose = weightedClose.GetValueOrDefault();
					sumVolume = bar.Volume.GetValueOrDefault();
					openInterest = bar.OpenInterest.GetValueOrDefault();
					averagingBarCount = 1;
					// The group's denominator starts from this bar's own weight, which may be
					// null.
					weightDenominator = bar.Weight;
					expirationDate = bar.ExpirationDate;
					_prevExpirationDate = expirationDate;
					_prevDisplayDate = bar.DisplayDate;
				}
				else if (lastTradeDate == curBarDate)
				{
					// first two or more bars are not first,  have the same trade date:  aggregate them

					// save previous data, in case the next bar is actually the last
					_prevOpen = open;
					// The snapshot is taken before this bar is folded in, so the _prev fields
					// always describe the group minus its newest bar.
					_prevSumHigh = sumHigh;
					_prevSumLow = sumLow;
					_prevSumClose = sumClose;
					_prevVolume = sumVolume;
					_prevOpenInterest = openInterest;
					_prevBarCount = averagingBarCount;
					_prevWeightDenominator = weightDenominator;
					expirationDate = bar.ExpirationDate;
					_prevExpirationDate = expirationDate;
					_prevDisplayDate = bar.DisplayDate;

					// Under ForFactSeries the group keeps extremes: highs 10 then 14 give 14, lows
					// 9 then 8 give 8. Max and Min skip nulls, so a bar with no price leaves the
					// running value.
					if (_aggregationMethods.HighLowMethod == HighLowAggregationMethod.ForFactSeries)
					{
						sumHigh = new double?[] { weightedHigh, sumHigh }.Max().GetValueOrDefault();
						sumLow = new double?[] { weightedLow, sumLow }.Min().GetValueOrDefault();
					}
					else
					{
						// Otherwise weighted sums are kept and divided when the group is emitted:
						// highs 10 (weight 2) and 14 (weight 1) give 34 / 3 ≈ 11.33; without
						// weights 24 / 2 = 12.
						sumHigh += weightedHigh.GetValueOrDefault();
						sumLow += weightedLow.GetValueOrDefault();
					}
					sumClose += weightedClose.GetValueOrDefault();
					// Volume is summed and later divided by the bar count with integer division,
					// so 100 and 101 give 100.
					sumVolume += bar.Volume.GetValueOrDefault();
					// Open interest and expiration come from the group's newest bar.
					openInterest = bar.OpenInterest.GetValueOrDefault();
					averagingBarCount += 1;
					weightDenominator = weightDenominator + bar.Weight;
				}
				else // bar.TradeDate != prevTradeDate
				{
					// if the first two or more bars are not first,  but they are of next day, then add the data to the aggregated data list
					_aggregatedBars.Add(new HistoryBar
					                    	{
					                    		TradeDate = new DateTime?(lastTradeDate),
					                    		Open = new double?(open),
					                    		High = new double?(_aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries ? sumHigh / (weightDenominator ?? averagingBarCount) : sumHigh),
					                    		Low = new double?(_aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries ? sumLow / (weightDenominator ?? averagingBarCount) : sumLow),
					                    		Close = new double?(_aggregationMethods.CloseMethod == CloseAggregationMethod.OnDateBar ? lastClose : sumClose / (weightDenominator ?? averagingBarCount)),
					                    		Volume = new long?(sumVolume / averagingBarCount),
					                    		OpenInterest = new long?(openInterest),
                                                ExpirationDate = expirationDate,
					                    		DisplayDate = _prevDisplayDate
					                    	});

					// The bar just emitted used lastClose, which still held the close of the
					// closed group's final bar because lastClose is updated only at the end of
					// each iteration. The snapshot is cleared because the new group holds one bar.
					_prevOpen = _prevSumClose = _prevSumLow = _prevSumHigh = 0;
					_prevVolume = _prevOpenInterest = 0;
					_prevBarCount = 0;
					_prevWeightDenominator = null;


					lastTradeDate = curBarDate;
					open = bar.Open.GetValueOrDefault();
					sumHigh = weightedHigh.GetValueOrDefault();
					sumLow = weightedLow.GetValueOrDefault();
					sumClose = weightedClose.GetValueOrDefault();
					sumVolume = bar.Volume.GetValueOrDefault();
					openInterest = bar.OpenInterest.GetValueOrDefault();
					averagingBarCount = 1;
					weightDenominator = bar.Weight;
					expirationDate = bar.ExpirationDate;
					_prevExpirationDate = expirationDate;
					_prevDisplayDate = bar.DisplayDate;
				}
				//every time we need previous bar
				lastClose = weightedClose.GetValueOrDefault();
			}
			// Emits the still-open last group; when no bar is usable (empty chunk, missing dates
			// or all weekends) the list stays empty.
			if (averagingBarCount > 0)
				//add (existing) structures to end of the list
				_aggregatedBars.Add(new HistoryBar
				{
					TradeDate = new DateTime?(lastTradeDate),
					Open = new double?(open),
					High = new double?(_aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries ? sumHigh / (weightDenominator ?? averagingBarCount) : sumHigh),
					Low = new double?(_aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries ? sumLow / (weightDenominator ?? averagingBarCount) : sumLow),
					// final close
					Close = _aggregationMethods.CloseMethod == CloseAggregationMethod.OnDateBar ? new double?(lastClose) : new double?(sumClose / (weightDenominator ?? averagingBarCount)),
					Volume = new long?(sumVolume / averagingBarCount),
					OpenInterest = new long?(openInterest),
					ExpirationDate = expirationDate,
					DisplayDate = _prevDisplayDate
				});

			// Listeners get a Reset because the whole merged list may have changed.
			if (report && StorageChanged != null)
				StorageChanged(this, StorageChangeType.Reset);
		}

		public event Action<IHistoryChunk<HistoryBar>, DateTime?> BarChanged;
		public event Action<IHistoryChunk<HistoryBar>, StorageChangeType> StorageChanged;

		/// <summary>
		/// Begin and End describe the wrapped chunk's range, not the merged bars.
		/// </summary>
		public DateTime Begin { get { return _liveChunk.Begin; } }
		public DateTime? End { get { return _liveChunk.End; } }

		/// <summary>
		/// Relies on the merged list and _prev fields left by the last full pass, whose final group
		/// is the one containing the chunk's last bar.
		/// </summary>
		void RecalculateOnLastBarChanged()
		{
			// now aggregate the last bar in _liveChunk and the last bar in _aggregatedBars
			HistoryBar lastBar = _liveChunk[_liveChunk.Count - 1];
			var lastHigh = (lastBar.High ?? lastBar.Close) * ((lastBar.Weight.HasValue &&
			                                                  _aggregationMethods.HighLowMethod == HighLowAggregationMethod.ForFutureSeries)
				                                                  ? lastBar.Weight : 1);
			var lastLow = (lastBar.Low ?? lastBar.Close)* ((lastBar.Weight.HasValue &&
			                                               _aggregationMethods.HighLowMethod == HighLowAggregationMethod.ForFutureSeries)
				                                               ? lastBar.Weight
				                                               : 1);
			var lastClose = (lastBar.Close) * ((lastBar.Weight.HasValue &&
			                                     _aggregationMethods.CloseMethod != CloseAggregationMethod.OnDateBar)
				                                     ? lastBar.Weight
				                                     : 1);

			// A weekend last bar leaves the merged list unchanged and raises no event.
			if (_skipWeekendsWhenAggregating && !lastBar.TradeDate.Value.IsWeekday())
				return;

			DateTime newDate = _roundDate(lastBar.TradeDate.Value);

			// The group already had bars before the changed one, so the snapshot is combined with
			// the new values: saved sumHigh 20 over denominator 2 plus a high of 14 with weight 1
			// gives 34 / 3.
			if (_prevBarCount > 0)
			{
				// Under ForFactSeries a null or lower last high keeps the saved maximum.
				double? high = _aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries
					               ? lastHigh + _prevSumHigh
					               : (lastHigh > _prevSumHigh && lastHigh != null ? lastHigh : _prevSumHigh);
				// ?? binds more loosely than +, so this is (saved denominator + weight) ?? (saved
				// count + 1); under ForFactSeries the divisor is 1, which keeps the extreme
				// unchanged.
				double averageCount = _aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries
					                      ? _prevWeightDenominator + lastBar.Weight ?? _prevBarCount + 1
					                      : 1;
				high = high / averageCount;
				double? low = _aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries
					              ? lastLow + _prevSumLow
					              : (lastLow < _prevSumLow && lastLow != null ? lastLow : _prevSumLow);
				averageCount = _aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries
					               ? _prevWeightDenominator + lastBar.Weight ?? _prevBarCount + 1
					               : 1;
				low = low / averageCount;
				// Overwrites the final merged bar. Open comes from the snapshot, that is the
				// group's first bar. Volume uses lifted arithmetic, so a missing volume on the
				// last bar yields null.
				_aggregatedBars[_aggregatedBars.Count - 1] =
					new HistoryBar
						{
							TradeDate = new DateTime?(newDate),
							Open = new double?(_prevOpen),
							High = high,
							Low = low,
							Close = _aggregationMethods.CloseMethod == CloseAggregationMethod.OnDateBar
								                    ? lastClose
								                    : (lastClose + _prevSumClose)/(_prevWeightDenominator + lastBar.Weight ?? _prevBarCount + 1),
							Volume = (lastBar.Volume + _prevVolume)/(_prevBarCount + 1),
							OpenInterest = lastBar.OpenInterest,
                            ExpirationDate = _prevExpirationDate,
							DisplayDate = _prevDisplayDate
						};
			}
			else
				// the last bar starts its own period - replace the last aggregated bar with a copy of it
				_aggregatedBars[_aggregatedBars.Count - 1] =
					new HistoryBar
						{
							TradeDate = newDate,
							Open = lastBar.Open ?? lastBar.Close,
							High = _aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries ? lastHigh / (lastBar.Weight ?? 1) : lastHigh,
							Low = _aggregationMethods.HighLowMethod != HighLowAggregationMethod.ForFactSeries ? lastLow / (lastBar.Weight ?? 1) : lastLow,
							Close = _aggregationMethods.CloseMethod == CloseAggregationMethod.OnDateBar ? lastClose : lastClose / (lastBar.Weight ?? 1),
							Volume = lastBar.Volume,
							OpenInterest = lastBar.OpenInterest,
							ExpirationDate = lastBar.ExpirationDate,
							DisplayDate = lastBar.DisplayDate
						};

			// Listeners are told the merged date of the bar that changed, not the raw date.
			if (_aggregatedBars.Count > 0 && BarChanged != null)
				BarChanged(this, _aggregatedBars[_aggregatedBars.Count - 1].TradeDate);
		}

		/// <summary>
		/// Delegates to the wrapped chunk, so IsEmpty can be false while Count is 0, for example
		/// when every bar falls on a weekend.
		/// </summary>
		public bool IsEmpty { get { return _liveChunk.IsEmpty; } }
		public bool IsReady
		{
			get { return _liveChunk.IsReady;}
		}

        public bool? EOD { get { return _liveChunk.EOD; } }

        public DateTime? GetEODCheckResult() { return _liveChunk.GetEODCheckResult(); }

        public bool Current{get { return _liveChunk.Current; }}

		/// <summary>
		/// Bars supplied by the Fill calls, placed before and after the chunk's own bars so a group
		/// that spans a chunk boundary is merged with its neighbour's bars. Each call replaces the
		/// list.
		/// </summary>
		List<HistoryBar> _barsBefore = new List<HistoryBar>();
		List<HistoryBar> _barsAfter = new List<HistoryBar>();

		/// <summary>
		/// Lets the wrapped chunk fill, then rebuilds with the supplied bars in front. When
		/// FixAggregatedData is set, the merged bar whose date matches the previous chunk's last
		/// bar replaces that bar in the previous chunk.
		/// </summary>
		public IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk<HistoryBar> previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
		{
			var barsFilled = _liveChunk.FillUsePrevious(previous, lastBars, lastDate);
			_barsBefore = new List<HistoryBar>(lastBars);

			RecalculateEverything(false);

			if (FixAggregatedData)
			{
				// No write-back happens when the previous chunk is null or empty, or no merged bar
				// has the same trade date.
				var lastBar = previous != null && previous.Count > 0 ? previous[previous.Count - 1] : (HistoryBar?)null;
				HistoryBar? aggregatedLastBar = null;
				if (lastBar.HasValue && _aggregatedBars.Any(x => x.TradeDate.Equals(lastBar.Value.TradeDate)))
					aggregatedLastBar = _aggregatedBars.First(x => x.TradeDate.Equals(lastBar.Value.TradeDate));

				if (previous != null && aggregatedLastBar.HasValue)
					previous.SetLastBar(aggregatedLastBar);
			}

			return barsFilled;
		}

		/// <summary>
		/// Mirror of FillUsePrevious for the following chunk: bars go after the chunk's own bars
		/// and the matching merged bar replaces the next chunk's first bar.
		/// </summary>
		public IEnumerable<HistoryBar> FillUseNext(IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars)
		{
			var barsFilled = _liveChunk.FillUseNext(next, lastBars);
			_barsAfter = new List<HistoryBar>(lastBars);
			RecalculateEverything(false);

			if (FixAggregatedData)
			{

				var firstBar = next != null && next.Count > 0 ? next[0] : (HistoryBar?)null;
				HistoryBar? aggregatedFirstBar = null;
				if (firstBar.HasValue && _aggregatedBars.Any(x => x.TradeDate.Equals(firstBar.Value.TradeDate)))
					aggregatedFirstBar = _aggregatedBars.First(x => x.TradeDate.Equals(firstBar.Value.TradeDate));

				if (next != null && aggregatedFirstBar.HasValue)
					next.SetFirstBar(aggregatedFirstBar);
			}

			return barsFilled;
		}

		/// <summary>
		/// Same rebuild and write-back as FillUsePrevious; _barsAfter keeps whatever an earlier
		/// FillUseNext stored.
		/// </summary>
		void RecalculateAndFix(IHistoryChunk<HistoryBar> previous, IEnumerable<HistoryBar> lastBars)
		{
			_barsBefore = new List<HistoryBar>(lastBars);
			RecalculateEverything(false);

			if (FixAggregatedData)
			{
				var lastBar = previous != null && previous.Count > 0 ? previous[previous.Count - 1] : (HistoryBar?)null;
				HistoryBar? aggregatedLastBar = null;
				if (lastBar.HasValue && _aggregatedBars.Any(x => x.TradeDate.Equals(lastBar.Value.TradeDate)))
					aggregatedLastBar = _aggregatedBars.First(x => x.TradeDate.Equals(lastBar.Value.TradeDate));

				if (previous != null && aggregatedLastBar.HasValue)
					previous.SetLastBar(aggregatedLastBar);
			}
		}

		/// <summary>
		/// Each interpolating fill lets the wrapped chunk fill and then rebuilds against the
		/// previous chunk only.
		/// </summary>
		public IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
		{
			var barsFilled = _liveChunk.FillInterpolate(previous, next, lastBars, lastDate);
			RecalculateAndFix(previous, lastBars);
			return barsFilled;
		}
		public IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
		{
			var barsFilled = _liveChunk.FillInterpolateTradedDays(previous, next, lastBars, lastDate);
			RecalculateAndFix(previous, lastBars);
			return barsFilled;
		}
		public IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate)
		{
			var barsFilled = _liveChunk.FillInterpolateSkipWeekends(previous, next, lastBars, lastDate);
			RecalculateAndFix(previous, lastBars);
			return barsFilled;
		}

		/// <summary>
		/// Ignored when there are no merged bars or bar is null; the next rebuild overwrites the
		/// value.
		/// </summary>
		public void SetFirstBar(HistoryBar? bar)
		{
			if (_aggregatedBars.Count != 0 && bar.HasValue)
				_aggregatedBars[0] = bar.Value;
		}

		/// <summary>
		/// Same rules as SetFirstBar, applied to the final merged bar.
		/// </summary>
		public void SetLastBar(HistoryBar? bar)
		{
			if (_aggregatedBars.Count != 0 && bar.HasValue)
				_aggregatedBars[_aggregatedBars.Count - 1] = bar.Value;
		}

		public int Count { get { return _aggregatedBars.Count; } }
		public HistoryBar this[int index] { get { return _aggregatedBars[index]; } }

		public bool FixAggregatedData
		{
			get
			{
				return _liveChunk.FixAggregatedData;
			}
		}

		public HistoryBar? FirstDailyBar { get { return _liveChunk.FirstDailyBar; } }
		public HistoryBar? LastDailyBar { get { return _liveChunk.LastDailyBar; } }

		/// <summary>
		/// Unsubscribes before disposing the wrapped chunk so no handler runs against a disposed
		/// source.
		/// </summary>
		public void Dispose()
		{
			_liveChunk.StorageChanged -= OnStorageChanged;
			_liveChunk.BarChanged -= OnBarChanged;
			_liveChunk.Dispose();
			_liveChunk = null;
		}
	}
}
