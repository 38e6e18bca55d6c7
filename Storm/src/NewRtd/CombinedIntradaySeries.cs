/*
 * Merges several intraday series into one timeline in which offset 0 is the earliest key and each
 * later offset is the next distinct date found in any series. Subscribers are grouped per
 * reference date into live and static sorted sets. TransformSubscribersAsync pulls merged keys
 * from StartFetching and hands each subscriber the key at its own offset. StartFetching raises
 * each series' required offset in proportion to how many keys it has supplied. Unsubscribe lowers
 * those offsets through UnsubscribeExcessOffsets when the largest subscriber goes away.
 * RequiredOffset is one value per series, shared by every reference date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data;

namespace Storm.NewRtd
{
	internal class CombinedIntradaySeries : IIntradaySubscriberHost<OffsetSubscriber>, IIntradaySeriesBase, IDisposable, IIntradaySeriesListener, INotifyIntradayDataChanged<CombinedIntradaySeriesChangedHandler>
	{
		/// <summary>
		/// Heap entry pairing a series index with one of its keys, so a popped key can be traced
		/// back to the series that must be advanced.
		/// </summary>
		private readonly struct KeyInfo : IEquatable<KeyInfo>, IComparable<KeyInfo>
		{
			public readonly int SeriesId;
			public readonly DateTime Date;

			public KeyInfo(int seriesId, DateTime date)
			{
				this.SeriesId = seriesId;
				this.Date = date;
			}

			/// <summary>
			/// Ordering looks only at Date, so keys of different series with the same date tie in
			/// the heap.
			/// </summary>
			public int CompareTo(KeyInfo other)
			{
				// reversed order. Earliest date needs to be on top of binary heap
				return other.Date.CompareTo(this.Date);
			}

			public bool Equals(KeyInfo other)
			{
				return this.Equals(in other);
			}
			/// <summary>
			/// Unlike CompareTo, equality also needs the same SeriesId.
			/// </summary>
			public bool Equals(in KeyInfo other)
			{
				return this.SeriesId == other.SeriesId && this.Date.Equals(other.Date);
			}

			public static bool operator ==(KeyInfo a, KeyInfo b) => a.Equals(in b);
			public static bool operator !=(KeyInfo a, KeyInfo b) => !(a.Equals(in b));

			public override bool Equals(object obj)
			{
				if (obj is KeyInfo otherKey)
				{
					return this.Equals(in otherKey);
				}

				return false;
			}

			public override int GetHashCode()
			{
				return HashCodeUtils.Combine(this.SeriesId, this.Date.GetHashCode());
			}
		}

		/// <summary>
		/// Wraps one underlying series with its index in _serieInfos and the highest offset this
		/// combiner has asked it to stream.
		/// </summary>
		private class SeriesInfo
		{
			public int Id { get; init; }
			public IntradaySeries Series { get; init; }
			public int RequiredOffset { get; private set; }

			/// <summary>
			/// Returns the key at the current RequiredOffset and then lowers RequiredOffset by one;
			/// returns null once it has dropped below zero.
			/// </summary>
			public async ValueTask<DateTime?> GetLastAndDecreaseAsync(CombinedIntradaySeries owner, RefDateTime refDate)
			{
				if (this.RequiredOffset >= 0)
				{
					return (DateTime)await this.Series.GetKeyAsync(owner, refDate, this.RequiredOffset--);
				}

				return null;
			}

			/// <summary>
			/// Reads only keys the series can return at once, bounded to 0..RequiredOffset; a
			/// missing key or a null key gives false and a default date.
			/// </summary>
			public bool TryGetValueAt(CombinedIntradaySeries owner, RefDateTime refDate, int offset, out DateTime keyValue)
			{
				if (0 <= offset && offset <= this.RequiredOffset && this.Series.TryGetKey(owner, refDate, offset, out var value) && value.HasValue)
				{
					keyValue = value.Value;
					return true;
				}

				keyValue = default;
				return false;
			}

			/// <summary>
			/// Only lowers or keeps the offset; a larger offset throws before any state changes. The
			/// shared offset stays at what the other reference dates subscribed.
			/// </summary>
			public void ReduceRequiredOffset(CombinedIntradaySeries owner, RefDateTime refDate, int offset)
			{
				if (offset > this.RequiredOffset)
				{
					ExceptionHelpers.ThrowArgumentOutOfRange(nameof(offset));
				}

				if (this._subscribedOffsets.TryGetValue(refDate, out var subscribed) && subscribed > offset)
				{
					this._subscribedOffsets[refDate] = offset;
				}

				this.RequiredOffset = Math.Max(offset, this._subscribedOffsets.Values.DefaultIfEmpty(-1).Max());
				this.Series.ReduceRequiredOffset(owner, refDate, offset);
			}

			private readonly Dictionary<RefDateTime, int> _subscribedOffsets = new();

			/// <summary>
			/// Only ever raises the offset of each reference date. It is stored before the await,
			/// so a concurrent call with an equal or smaller offset returns at once instead of
			/// subscribing again.
			/// </summary>
			public async Task Require(CombinedIntradaySeries owner, RefDateTime refDate, int offset)
			{
				this._subscribedOffsets.TryGetValue(refDate, out var subscribed);
				if (subscribed < offset)
				{
					this._subscribedOffsets[refDate] = offset;
					if (this.RequiredOffset < offset)
					{
						this.RequiredOffset = offset;
					}
					await this.Series.SubscribeOffsetAsync(owner, refDate, offset);
				}
			}
		}

		/// <summary>
		/// Subscribers of one reference date. LastChangedArgs holds the last change forwarded, so
		/// that repeated ranges can be dropped.
		/// </summary>
		private class RefDateSubscribers
		{
			public SeriesChangedEventArgs LastChangedArgs { get; set; }
			public SortedSubscribers<OffsetSubscriber> Subscribers { get; } = new();
			public SortedSubscribers<OffsetSubscriber> StaticSubscribers { get; } = new();
			/// <summary>
			/// The sentinel with offset -1 makes an empty set count as -1; with both sets empty
			/// MaxOffset is -1.
			/// </summary>
			public int MaxOffset => Math.Max(this.Subscribers.GetMaxOrDefault(__emptySubscriber).Offset, this.StaticSubscribers.GetMaxOrDefault(__emptySubscriber).Offset);

			private static OffsetSubscriber __emptySubscriber = new(-1, -1);

			/// <summary>
			/// Tries the live set first and only then the static set; maxRemoved describes the set
			/// the subscriber actually left.
			/// </summary>
			internal bool Remove(in OffsetSubscriber sub, out bool maxRemoved)
			{
				return this.TryRemove(this.Subscribers, in sub, out maxRemoved) ||
					   this.TryRemove(this.StaticSubscribers, in sub, out maxRemoved);
			}

			private bool TryRemove(SortedSubscribers<OffsetSubscriber> subs, in OffsetSubscriber sub, out bool maxRemoved)
			{
				if (subs.Count > 0)
				{
					var maxSubscriber = subs.Max;
					if (subs.Remove(in sub))
					{
						// True when the set became empty or its largest entry changed, e.g.
						// removing 5 from offsets {2, 5} gives true, removing 2 gives false.
						maxRemoved = subs.Count == 0 || !subs.Max.Equals(in maxSubscriber);
						return true;
					}
				}

				maxRemoved = false;
				return false;
			}
		}

		/// <summary>
		/// Range of a series change, compared field by field to drop duplicate notifications.
		/// </summary>
		private readonly struct SeriesChangedEventArgs : IEquatable<SeriesChangedEventArgs>
		{
			public readonly int OffsetFrom;
			public readonly int OffsetTo;
			public readonly DateTime DateFrom;
			public readonly DateTime DateTo;

			public SeriesChangedEventArgs(int offsetFrom, int offsetTo, DateTime dateFrom, DateTime dateTo)
			{
				this.OffsetFrom = offsetFrom;
				this.OffsetTo = offsetTo;
				this.DateFrom = dateFrom;
				this.DateTo = dateTo;
			}

			public bool Equals(SeriesChangedEventArgs other)
			{
				return this.Equals(in other);
			}

			public bool Equals(in SeriesChangedEventArgs other)
			{
				return this.OffsetFrom == other.OffsetFrom &&
					   this.OffsetTo == other.OffsetTo &&
					   this.DateFrom.Equals(other.DateFrom) &&
					   this.DateTo.Equals(other.DateTo);
			}
		}

		/// <summary>
		/// Indexed by SeriesInfo.Id, which equals the position of the series in the constructor's
		/// sequence.
		/// </summary>
		private readonly SeriesInfo[] _serieInfos;
		private readonly Dictionary<RefDateTime, RefDateSubscribers> _subscribers;

		public CombinedIntradaySeries(IEnumerable<IntradaySeries> underlyingSeries)
		{
			if (underlyingSeries == null)
			{
				ExceptionHelpers.ThrowArgumentNull(nameof(underlyingSeries));
			}

			if (!underlyingSeries.Any())
			{
				ExceptionHelpers.ThrowArgument(nameof(underlyingSeries), "No intraday series provided.");
			}

			// The sequence is enumerated several times here, so it must yield the same series in
			// the same order each time.
			this._serieInfos = new SeriesInfo[underlyingSeries.Count()];
			for (int i = 0; i < this._serieInfos.Length; i++)
			{
				var series = underlyingSeries.ElementAt(i);
				series.Changed += this.OnSeriesChange;
				this._serieInfos[i] = new SeriesInfo() { Id = i, Series = series };
			}

			this._subscribers = new();
		}

		/// <summary>
		/// Every underlying series reports here. Changes for reference dates with no subscribers
		/// are ignored.
		/// </summary>
		private void OnSeriesChange(IntradaySeries sender, DateTime? referenceDate, int from, int to, DateTime startDate, DateTime endDate, IEnumerable<string> changedFields)
		{
			var args = new SeriesChangedEventArgs(from, to, startDate, endDate);
			if (this._subscribers.TryGetValue(referenceDate, out var refDateSubscribers))
			{
				// this is very important as series stream updates may send the same range multiple times
				// we don't want to cause RTD Update more than once since it comes with a performance price
				if (refDateSubscribers.LastChangedArgs.Equals(args))
				{
					return;
				}

				refDateSubscribers.LastChangedArgs = args;

				// Reports the whole offset range of the live subscribers rather than the changed
				// range, so every live topic of this reference date is refreshed.
				this.Changed?.Invoke(this, referenceDate, refDateSubscribers.Subscribers.Min.Offset, refDateSubscribers.Subscribers.Max.Offset);
			}
		}

		public (int, DateTime?) OffsetRequirementFor(IOffsetIntradayDataProvider series, DateTime? referenceDate)
		{
			// Throws InvalidOperationException when the series is not one of this combiner's
			// inputs; the reported offset is the same for every reference date.
			var serieInfo = this._serieInfos.First(i => i.Series == series);
			return (serieInfo.RequiredOffset, (DateTime?)null);
		}

		public void AddHandler(CombinedIntradaySeriesChangedHandler handler)
		{
			this.Changed += handler;
		}

		public void RemoveHandler(CombinedIntradaySeriesChangedHandler handler)
		{
			this.Changed -= handler;
		}

		/// <summary>
		/// True while any reference date still has an entry; Unsubscribe drops an entry once both
		/// of its sets are empty.
		/// </summary>
		public bool HasUsers => this._subscribers.Count > 0;
		public event CombinedIntradaySeriesChangedHandler Changed;

		public RefDateTime Subscribe(RefDateTime refDate, IReadOnlyList<(string FieldName, SortedSet<OffsetSubscriber> Subscribers)> subscribers, bool isStatic)
		{
			// Only the first field's subscriber set is read; the others are ignored.
			if (subscribers[0].Subscribers.Count <= 0)
			{
				ExceptionHelpers.ThrowArgument("Empty subscribers collection");
			}

			if (!this._subscribers.TryGetValue(refDate, out var refDateSubscribers))
			{
				refDateSubscribers = new RefDateSubscribers();
				this._subscribers[refDate] = refDateSubscribers;
			}

			(isStatic ? refDateSubscribers.StaticSubscribers : refDateSubscribers.Subscribers).AddRange(subscribers[0].Subscribers);
			return refDate;
		}

		/// <summary>
		/// For every reference date with static subscribers, streams over the full range of that
		/// static set under the universal key field.
		/// </summary>
		public async IAsyncEnumerable<T> TransformStaticSubscribersAsync<T>(Func<int /*topicId*/, object, T> transformer, Func<int /*topicId*/, Exception, T> errorTransformer)
		{
			foreach (var (refDate, subscribers) in this._subscribers)
			{
				var staticSubscribers = subscribers.StaticSubscribers;
				if (staticSubscribers.Count > 0)
				{
					await foreach (var item in this.TransformSubscribersAsync(refDate, FieldResolver.UniversalKeyName, staticSubscribers.Min, staticSubscribers.Max, transformer, errorTransformer, isStatic: true))
					{
						yield return item;
					}
				}
			}
		}

		/// <summary>
		/// Yields one transformed value per subscriber whose offset lies in both [from, to] and the
		/// chosen set. StartFetching yields one key per merged offset from the clamped start, so
		/// the keys are skipped forward to each subscriber's offset.
		/// </summary>
		public async IAsyncEnumerable<T> TransformSubscribersAsync<T>(RefDateTime refDate, string field, OffsetSubscriber from, OffsetSubscriber to,
																		Func<int /*topicId*/, object, T> transformer,
																		Func<int /*topicId*/, Exception, T> errorTransformer,
																		bool isStatic)
		{
			if (!this._subscribers.TryGetValue(refDate, out var subscribers))
				yield break;

			var subs = isStatic ? subscribers.StaticSubscribers : subscribers.Subscribers;
			if (subs.Count <= 0)
				yield break;

			IAsyncEnumerator<DateTime> enumerator = null;
			Exception exception = null;
			// Clamp the requested range to the subscribers that exist, e.g. from 0 and to 50 with
			// subscribers at 10..30 gives 10..30.
			var topicMedianOffset = Math.Max(from.Offset, subs.Min.Offset);
			var lastOffset = Math.Min(to.Offset, subs.Max.Offset);

			// empty set of subscriber (in the case of static subscribers range)
			if (topicMedianOffset > lastOffset)
			{
				yield break;
			}

			var isStreaming = false;
			try
			{
				enumerator = this.StartFetching(refDate, subscribers, topicMedianOffset, lastOffset).GetAsyncEnumerator();
				isStreaming = await enumerator.MoveNextAsync();
			}
			catch (SynchronizationStatusErrorException ex)
			{
				exception = ex;
			}

			// Subscribers are visited in offset order, which the forward-only key stream depends
			// on.
			var enumerate = subs.GetEnumeratorBetween(topicMedianOffset, lastOffset);
			try
			{
				if (exception != null)
				{
					while (enumerate.MoveNext())
					{
						yield return errorTransformer(enumerate.Current.TopicId, exception);
					}
					yield break;
				}

				if (!isStreaming)
				{
					// if full download was not complete
					// return previous empty records, corresponding to the amount of records left
					// so that when they are later updated, notification is sent with the help of topic ID
					while (enumerate.MoveNext())
					{
						yield return transformer(enumerate.Current.TopicId, DateTime.MinValue);
					}
					yield break;
				}

				// For subscribers at offsets 10, 10 and 14 starting from 10: the first one takes
				// the key already fetched, the second one advances 0 times, the third one advances
				// 4 times.
				while (enumerate.MoveNext())
				{
					// skip fetched keys till the subscriber's offset
					for (int lastDate = 0; lastDate < enumerate.Current.Offset - topicMedianOffset; lastDate++)
					{
						try
						{
							isStreaming = await enumerator.MoveNextAsync();
						}
						catch (SynchronizationStatusErrorException ex)
						{
							exception = ex;
						}

						if (exception != null)
						{
							do
							{
								yield return errorTransformer(enumerate.Current.TopicId, exception);
							} while (enumerate.MoveNext());

							yield break;
						}

						if (!isStreaming)
						{
							do
							{
								yield return transformer(enumerate.Current.TopicId, DateTime.MinValue);
							} while (enumerate.MoveNext());

							yield break;
						}
					}
					// Records where the key stream now stands, so the next subscriber only
					// advances by the difference.
					topicMedianOffset = enumerate.Current.Offset;
					yield return transformer(enumerate.Current.TopicId, enumerator.Current);
				}
			}
			finally
			{
				// Runs even when the consumer stops early, which releases the subscriber
				// enumerator.
				enumerate.Dispose();
			}
		}

		/// <summary>
		/// Returns false when the subscriber is not found under this reference date; offsets shrink
		/// only when the removed entry was the largest one in its set.
		/// </summary>
		public bool Unsubscribe(in OffsetSubscriber sub, RefDateTime refDate, string field)
		{
			if (this._subscribers.TryGetValue(refDate, out var refDateSubscribers) &&
				refDateSubscribers.Remove(in sub, out var maxRemoved))
			{
				if (refDateSubscribers.Subscribers.Count == 0 && refDateSubscribers.StaticSubscribers.Count == 0)
				{
					this._subscribers.Remove(refDate);
				}

				if (maxRemoved)
				{
					// e.g. removing offset 50 with 20 as the remaining maximum gives 30. If
					// nothing is left, MaxOffset is -1 and the excess is 51. A zero or negative
					// excess leaves every series unchanged.
					var excess = sub.Offset - refDateSubscribers.MaxOffset;
					this.UnsubscribeExcessOffsets(refDate, excess);
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// K-way merge over the series, yielding one distinct date per offset from offsetFrom up to
		/// the subscribers' current maximum. It requests more rows from the series that supply the
		/// most keys.
		/// </summary>
		private async IAsyncEnumerable<DateTime> StartFetching(RefDateTime refDate, RefDateSubscribers subscribers, int offsetFrom, int offsetTo)
		{
			// if all series share exactly the same structure, then the following optimization is possible:
			// dramatically reduce the number of getKeyAtOffset calls.
			// if we need rows from 0 till 3000, and series have the same keys, it is enough
			// to request rows 0 till ~750 (in each series), and read the rest from cache.
			// NOTE: this optimization requires that series keep requested keys in cache, in order
			// to work properly
			var activeSeries = this._serieInfos.Select(info => info).ToList();

			// Number of merged offsets that pass between reevaluations of how much each series
			// should stream.
			const int effectivityWindow = 100; // how long to consider statistics about serie fetching
			// Share of the range each series would supply if all held the same keys, e.g. offsetTo
			// 3000 over 4 series gives 750, so firstBaseOffset is min(100, 750) = 100.
			int nonUnique = (int)Math.Ceiling((double)offsetTo / this._serieInfos.Length);
			int initialReevaluateCount = Math.Min(effectivityWindow, nonUnique); // reevaluate effectiveness only after at least this number of requests
			var firstBaseOffset = Math.Min(effectivityWindow, nonUnique);
			var requestedOffsets = new int[this._serieInfos.Length];

			var seriesRequires = new Task[this._serieInfos.Length];
			for (int i = 0; i < this._serieInfos.Length; i++)
			{
				seriesRequires[i] = this._serieInfos[i].Require(this, refDate, firstBaseOffset);
			}

			// wait for all series to gradually increase the base streaming offset
			await Task.WhenAll(seriesRequires);
			// Holds at most one pending key per active series, with the earliest on top.
			var bh = new BinaryHeap<KeyInfo>();

			for (int seriesId = 0; seriesId < this._serieInfos.Length; seriesId++)
			{
				var val = await this._serieInfos[seriesId].Series.GetKeyAsync(this, refDate, 0);
				if (val.HasValue)
				{
					bh.Push(new KeyInfo(seriesId, val.Value));
				}
				else
				{
					// we need to remove serie info at this point and then let all other work
					activeSeries.RemoveAt(activeSeries.IndexOf(info => info.Id == seriesId));
					// A series without a first key is excluded from the merge and from later
					// reevaluations.
					requestedOffsets[seriesId] = -1; // make sure we don't increase required streaming offset at the end
				}
			}

			if (activeSeries.Count < this._serieInfos.Length)
			{
				// there are some rows at least in one of the series, that are not in the cache.
				// so lets wait for all series to fetch the preffered amount of requested data together
				await reevaluatePerformance(0);
			}

			// Countdown of merged offsets until the next reevaluation.
			int reevaluateCount = firstBaseOffset;

			// Requests more rows from each active series in proportion to how many keys it has
			// supplied so far.
			async ValueTask reevaluatePerformance(int currentOffset)
			{
				int recordsLeft = offsetTo - currentOffset + 1;
				int sum = activeSeries.Sum(info => Math.Max(requestedOffsets[info.Id], 1));

				foreach (var seriesInfo in activeSeries)
				{
					var serie = this._serieInfos[seriesInfo.Id];
					int requestedOffset = Math.Max(requestedOffsets[seriesInfo.Id], 1);
					// e.g. supplied counts {30, 10}, sum 40, 200 records left: series 0 requires
					// 30 + 150 = 180 and series 1 requires 10 + 50 = 60.
					int newOffset = requestedOffset + (int)Math.Ceiling((double)(recordsLeft * requestedOffset) / sum);
					await serie.Require(this, refDate, newOffset);
				}
				// Every reevaluation restarts the countdown at effectivityWindow.
				reevaluateCount = effectivityWindow;
			}

			// Re-read after each offset, so subscribers added during the stream extend it.
			int subscribersMaxOffset = subscribers.MaxOffset;
			var lastRequiredOffset = -1;
			while (lastRequiredOffset < subscribersMaxOffset && bh.Count > 0)
			{
				var current = bh.Peek();

				// only request next record if requested offset was increased at least by once
				lastRequiredOffset++;

				// pros of waiting: all series will have aligned request with the coordinator
				// cons of waiting: we need to wait for all series to get data ready
				// solution: switch only to the effectiveness measurement
				//			 and then wait for selected effective series to get all data for faster procession.
				if (reevaluateCount-- <= 0)
				{
					reevaluateCount = initialReevaluateCount;

					await reevaluatePerformance(lastRequiredOffset);
				}

				// if the current required offset is below the currently last key then we can return the result
				// but we need to make sure the lastKey is always set
				// since the lastRequiredOffset can be far smaller than subscribersMaxOffset, we need to compare with that value, too
				if (offsetFrom <= lastRequiredOffset)
				{
					yield return current.Date;
				}

				// Pops every series whose next key has the current date, so equal dates across
				// series become one offset. e.g. A = {9:00, 9:01}, B = {9:00, 9:02} give 9:00,
				// 9:01, 9:02.
				while (bh.Count > 0 && bh.Peek().Date == current.Date)
				{
					var removedKey = bh.Pop();

					// requestedOffsets counts the keys consumed from each series, which is also
					// the index of the next key to read.
					int requestedOffset = ++requestedOffsets[removedKey.SeriesId];
					var serieIndex = activeSeries.IndexOf(info => info.Id == removedKey.SeriesId);
					var serieInfo = activeSeries[serieIndex];
					var nextKey = await serieInfo.Series.GetKeyAsync(this, refDate, requestedOffset);
					if (nextKey.HasValue)
					{
						bh.Push(new KeyInfo(removedKey.SeriesId, nextKey.Value));
					}
					else
					{
						activeSeries.RemoveAt(serieIndex);
						await reevaluatePerformance(lastRequiredOffset);
					}
				}

				// if the subscriber range has grown since the last usage in loop
				subscribersMaxOffset = subscribers.MaxOffset;
			}
		}

		/// <summary>
		/// Walks backwards from each series' RequiredOffset through keys it can read at once,
		/// taking up to excess merged steps, then lowers each changed offset.
		/// </summary>
		private void UnsubscribeExcessOffsets(RefDateTime refDate, int excess)
		{
			// reduce required streaming size in the coordinator
			var requestedOffsets = new int[this._serieInfos.Length];

			var bh = new BinaryHeap<KeyInfo>();
			// A series whose key at RequiredOffset cannot be read at once never enters the heap,
			// so its offset is kept.
			for (int seriesId = 0; seriesId < this._serieInfos.Length; seriesId++)
			{
				var serieInfo = this._serieInfos[seriesId];
				requestedOffsets[seriesId] = serieInfo.RequiredOffset;
				if (serieInfo.RequiredOffset >= 0 && serieInfo.Series.TryGetKey(this, refDate, serieInfo.RequiredOffset, out var val) && val.HasValue)
				{
					var key = LatestFirst(serieInfo.Id, val.Value);

					bh.Push(key);
				}
			}

			// Each step pops the top entry and any entries with the same date,
			// moves those series one offset back, and pushes their previous key while it can still
			// be read.
			for (int i = 0; bh.Count > 0 && i < excess; i++)
			{
				var current = bh.Peek();
				while (bh.Count > 0 && bh.Peek().Date == current.Date)
				{
					var removedKey = bh.Pop();

					// we need to move forward
					int offset = --requestedOffsets[removedKey.SeriesId];
					if (this._serieInfos[removedKey.SeriesId].TryGetValueAt(this, refDate, offset, out var val))
					{
						bh.Push(LatestFirst(removedKey.SeriesId, val));
					}
				}

			}

			// make changes
			for (int i = 0; i < requestedOffsets.Length; i++)
			{
				// Only changed offsets are applied, and ReduceRequiredOffset accepts nothing
				// larger, so offsets here only fall.
				var newOffset = requestedOffsets[i];
				var serie = this._serieInfos[i];
				if (newOffset != serie.RequiredOffset)
				{
					serie.ReduceRequiredOffset(this, refDate, newOffset);
				}
			}
		}

		/// <summary>
		/// Mirrors the date so that the latest key is on top of the heap.
		/// </summary>
		private static KeyInfo LatestFirst(int seriesId, DateTime date)
		{
			return new KeyInfo(seriesId, new DateTime(DateTime.MaxValue.Ticks - date.Ticks));
		}

		/// <summary>
		/// Clears the subscriber map and detaches the handlers from the underlying series.
		/// </summary>
		public void Dispose()
		{
			foreach (var serieInfo in this._serieInfos)
			{
				serieInfo.Series.Changed -= this.OnSeriesChange;
			}

			this._subscribers.Clear();
		}

		#region IIntradaySubscriberHost
		/// <summary>
		/// Interface entry point that forwards to the public Unsubscribe.
		/// </summary>
		bool IIntradaySubscriberHost<OffsetSubscriber>.Unsubscribe(in OffsetSubscriber sub, RefDateTime refDate, string field)
		{
			return Unsubscribe(in sub, refDate, field);
		}
		#endregion
	}
}
