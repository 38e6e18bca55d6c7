using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Storm.DataSource.Series
{
	/// <summary>
	/// Represents a subscriber to fields of data retrieved for a single symbol.
	/// </summary>
	internal readonly partial struct DailySubscriber : IComparer<DailySubscriber>, IEquatable<DailySubscriber>, IComparable<DailySubscriber>
	{
		/// <summary>
		/// The latest timestamp of the subscriber.
		/// </summary>
		public readonly Date Date;

		/// <summary>
		/// The subscriber id.
		/// </summary>
		public readonly int SubscriberId;

		public DailySubscriber(Date date, int subscriberId)
		{
			this.Date = date;
			this.SubscriberId = subscriberId;
		}

		public override bool Equals(object obj) => obj is DailySubscriber d && Equals(in d);
		public bool Equals(DailySubscriber other) => Equals(in other);
		public bool Equals(in DailySubscriber other) => this.Date == other.Date && this.SubscriberId == other.SubscriberId;

		public override string ToString() => $"{this.Date} - {this.SubscriberId}";
	}

	/// <summary>
	/// Represents a list of subscribers to the fields for a single symbol, sorted by date, which is a list
	/// of all the dates of all the updates.
	/// These are part of a SymbolData data structure, with entries added and removed as events occur.
	/// </summary>
	internal sealed partial class SeriesSubscribers : IDisposable
	{
		private readonly Timer _timer;
		private volatile DailySubscriber[] _subscribers;
		private bool _timerRunning;
		private BitArray _deleted;
		private bool _stillRemoving;
		private int _count;
		private bool _disposed;
		private readonly object _lock = new object();

		public int Count => _count;

		public SeriesSubscribers()
		{
			_timer = new Timer(OnTimerTick);
		}

		private void OnTimerTick(object state)
		{
			lock (_lock)
			{
				if (_disposed)
				{
					return;
				}

				if (_stillRemoving)
				{
					// Something changed while we were removing. Do not stop the timer just yet.
					_stillRemoving = false;
					return;
				}

				// Nothing was removed in the last time span - stop the timer.
				_timer.Change(Timeout.Infinite, Timeout.Infinite);
				_timerRunning = false;

				if (_count < _subscribers.Length)
				{
					// create a copy of the array with only the needed items.
					Compact();
				}
			}
		}

		/// <summary>
		/// Removes all the "empty holes" from <see cref="_subscribers"/> (those are the indexes flagged
		/// for deletion in the <see cref="_deleted"/> bit array).
		/// </summary>
		private void Compact()
		{
			if (_count == 0)
			{
				_subscribers = EmptyArray<DailySubscriber>.Instance;
				_deleted = BitArray.Empty;
				return;
			}

			DailySubscriber[] newSubscribers = new DailySubscriber[_count];
			int outIndex = 0;
			for (int inIndex = 0; inIndex < _subscribers.Length; inIndex++)
			{
				var item = _subscribers[inIndex];
				if (!_deleted[inIndex])
				{
					newSubscribers[outIndex++] = item;
				}
			}
			_subscribers = newSubscribers;
			_deleted = new BitArray(_count);
		}

		#region Fast accessors

		/// <summary>
		/// Returns a view of all the subscribers.
		/// </summary>
		public ReadOnlySlice<DailySubscriber> GetSubscribers()
		{
			var subs = _subscribers;
			return subs.ToReadOnlySlice(0, subs.Length);
		}

		/// <summary>
		/// Returns a list of all the subscribers in this <see cref="SeriesSubscribers"/> between the given dates.<br/>
		/// </summary>
		/// <param name="from">First date</param>
		/// <param name="to">Last date</param>
		public ReadOnlySlice<DailySubscriber> GetSubscribersBetween(Date from, Date to)
		{
			var subscribers = _subscribers; // volatile, use local ref
			var start = new DailySubscriber(from, 1);
			var end = new DailySubscriber(to, 1);

			int firstIndex = Array.BinarySearch(subscribers, start, SubscriberDateComparer.Instance);
			int lastIndex = Array.BinarySearch(subscribers, end, SubscriberDateComparer.Instance);
			if (firstIndex >= 0)
			{
				while (firstIndex > 0 && subscribers[firstIndex - 1].Date == from)
				{
					firstIndex--;
				}
			}
			else
			{
				firstIndex = ~firstIndex;
			}
			if (lastIndex >= 0)
			{
				while (lastIndex < subscribers.Length - 1 && subscribers[lastIndex + 1].Date == to)
				{
					lastIndex++;
				}
			}
			else
			{
				lastIndex = ~lastIndex - 1;
			}
			if (firstIndex < 0)
			{
				firstIndex = 0;
			}
			if (firstIndex <= lastIndex)
			{
				return subscribers.ToReadOnlySlice(firstIndex, lastIndex - firstIndex + 1);
			}
			return EmptyReadOnlySlice<DailySubscriber>.Instance;
		}

		#endregion

		public void AddSubscribers(IReadOnlyCollection<DailySubscriber> newSubscribers)
		{
			if (newSubscribers.Count == 0)
			{
				return;
			}

			lock (_lock)
			{
				if (_count == 0)
				{
					var tempArray = newSubscribers.ToArray();
					Array.Sort(tempArray);
					_subscribers = tempArray;
					_deleted = new BitArray(_subscribers.Length);
					_count = _subscribers.Length;

					return;
				}

				// Make a heap of the new ones, so that we first pick the smallest date, then by requestId
				// (so it is sorted twice, by date, and by requestId)
				var heapedNewSubscribers = new BinaryHeap<DailySubscriber>(newSubscribers.Count);
				foreach (var newSubscriber in newSubscribers)
				{
					heapedNewSubscribers.Push(newSubscriber);
				}

				// get the old ones (skipping deleted ones)
				using var oldSubscribers = GetNonDeleted(_subscribers, _deleted).GetEnumerator();

				// Merge!
				var merged = new DailySubscriber[_count + heapedNewSubscribers.Count];
				int outIndex = 0;
				oldSubscribers.MoveNext();

				while (true)
				{
					var oldItem = oldSubscribers.Current;
					var newItem = heapedNewSubscribers.Peek();

					if (oldItem.CompareTo(newItem) < 0)
					{
						merged[outIndex++] = oldItem;
						if (!oldSubscribers.MoveNext())
						{
							// no more old entries
							while (heapedNewSubscribers.Count > 0)
							{
								merged[outIndex++] = heapedNewSubscribers.Pop();
							}
							break;
						}
					}
					else
					{
						merged[outIndex++] = heapedNewSubscribers.Pop();
						if (heapedNewSubscribers.Count == 0)
						{
							// no more new entries
							do
							{
								merged[outIndex++] = oldSubscribers.Current;
							}
							while (oldSubscribers.MoveNext());
							break;
						}
					}
				}

				// cleanups
				_deleted = new BitArray(merged.Length);
				_subscribers = merged;
				_count = merged.Length;
				_stillRemoving = false;
			}
		}

		private static IEnumerable<DailySubscriber> GetNonDeleted(DailySubscriber[] elements, BitArray deleted)
		{
			for (int i = 0; i < elements.Length; i++)
			{
				if (!deleted[i])
				{
					yield return elements[i];
				}
			}
		}
		
		/// <summary>
		/// Removes the given subscribers and returns the number of subscribers left.
		/// </summary>
		public int RemoveSubscriber(in DailySubscriber subscriber)
		{
			lock (_lock)
			{
				int index = Array.BinarySearch(_subscribers, subscriber);
				if (index >= 0 && _deleted.TrySet(index))
				{
					_count--;
					if (!_timerRunning)
					{
						// wait for 500 milliseconds after last id removed to create another subscribers array.
						_timer.Change(500, 500);
						_timerRunning = true;
					}
					else
					{
						_stillRemoving = true;
					}
				}
				return _count;
			}
		}

		public void Dispose()
		{
			if (_disposed)
			{
				ExceptionHelpers.ThrowObjectDisposed(nameof(SeriesSubscribers));
			}
			_disposed = true;
			_timer.Change(Timeout.Infinite, Timeout.Infinite);
			_timer.Dispose();
		}

		private sealed partial class SubscriberDateComparer : IComparer<DailySubscriber>
		{
			public static SubscriberDateComparer Instance { get; } = new SubscriberDateComparer();
		}

		private sealed class BitArray
		{
			public static BitArray Empty { get; } = new BitArray(0);

			private const int __elementsInBucket = 32;

			private readonly uint[] _buckets;
			
			public int Length { get; }

			public BitArray(int length)
			{
				this.Length = length;
				if (length > 0)
				{
					int numBuckets = Math.DivRem(length, __elementsInBucket, out int rem);
					if (rem > 0)
					{
						numBuckets++;
					}
					_buckets = new uint[numBuckets];
				}
				else
				{
					_buckets = EmptyArray<uint>.Instance;
				}
			}

			#region Mask

			private uint Mask(int index) => index switch
			{
				0 => 0x0000_0001,
				1 => 0x0000_0002,
				2 => 0x0000_0004,
				3 => 0x0000_0008,
				4 => 0x0000_0010,
				5 => 0x0000_0020,
				6 => 0x0000_0040,
				7 => 0x0000_0080,
				8 => 0x0000_0100,
				9 => 0x0000_0200,
				10 => 0x0000_0400,
				11 => 0x0000_0800,
				12 => 0x0000_1000,
				13 => 0x0000_2000,
				14 => 0x0000_4000,
				15 => 0x0000_8000,
				16 => 0x0001_0000,
				17 => 0x0002_0000,
				18 => 0x0004_0000,
				19 => 0x0008_0000,
				20 => 0x0010_0000,
				21 => 0x0020_0000,
				22 => 0x0040_0000,
				23 => 0x0080_0000,
				24 => 0x0100_0000,
				25 => 0x0200_0000,
				26 => 0x0400_0000,
				27 => 0x0800_0000,
				28 => 0x1000_0000,
				29 => 0x2000_0000,
				30 => 0x4000_0000,
				31 => 0x8000_0000,
				_ => 0
			};
			#endregion

			public override string ToString() => $"Count {this.Length} - {string.Join(", ", _buckets)}";

			/// <summary>
			/// Marks the element at the given index as deleted, and returns true iff it was not
			/// marked before.
			/// </summary>
			/// <param name="index">The index to set to be true</param>
			/// <returns>True if the element was not set before the call to this method</returns>
			public bool TrySet(int index)
			{
				int bucket = Math.DivRem(index, __elementsInBucket, out int rem);
				uint mask = Mask(rem);
				if ((_buckets[bucket] & mask) != 0)
				{
					return false;
				}
				else
				{
					_buckets[bucket] |= mask;
					return true;
				}
			}

			public bool this[int index]
			{
				get
				{
					int bucket = Math.DivRem(index, __elementsInBucket, out int rem);
					uint mask = Mask(rem);
					return (_buckets[bucket] & mask) != 0;
				}
				set
				{
					int bucket = Math.DivRem(index, __elementsInBucket, out int rem);
					uint mask = Mask(rem);
					if (value)
					{
						_buckets[bucket] |= mask;
					}
					else
					{
						_buckets[bucket] &= ~mask;
					}
				}
			}
		}
	}
}
