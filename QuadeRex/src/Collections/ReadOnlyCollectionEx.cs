/*
 * Builds read-only lists from three kinds of source. An IList is wrapped directly, so later
 * changes to it show through. An ICollection is wrapped in CollectionWrapper, which supplies
 * positions by enumerating it. Any other sequence is copied into a trimmed private List, giving a
 * fixed snapshot.
 */
using System;
using System.Collections.Generic;
using QuadeRex.Diagnostics;

namespace QuadeRex.Collections
{
	public class ReadOnlyCollectionEx<T>
		: System.Collections.ObjectModel.ReadOnlyCollection<T>,
			IReadOnlyListEx<T>
	{
		private const string __collectionModificationNotAllowed =
			"Read-only collection modification is not allowed.";

		/// <summary>
		/// Overload resolution picks this for any argument typed as IList&lt;T&gt;, such as a
		/// List&lt;T&gt; or an array.
		/// </summary>
		public ReadOnlyCollectionEx(IList<T> list)
			: base(list)
		{
		}
		
		public ReadOnlyCollectionEx(ICollection<T> set)
			: base(WrapCollection(set))
		{
		}
		
		public ReadOnlyCollectionEx(IEnumerable<T> collection)
			: base(CreateList(collection))
		{
		}

		/// <summary>
		/// TrimExcess drops spare capacity, since the private copy is never grown after
		/// construction.
		/// </summary>
		private static IList<T> CreateList(IEnumerable<T> collection)
		{
			var list = new List<T>(collection);
			list.TrimExcess();
			return list.AsReadOnly();
		}

		private static IList<T> WrapCollection(ICollection<T> collection)
		{
			return new CollectionWrapper(collection);
		}

		/// <summary>
		/// Positions come from the wrapped collection's enumeration order. IndexOf and the indexer
		/// each walk it from the start, so every lookup costs time proportional to the position.
		/// </summary>
		private sealed class CollectionWrapper
			: IList<T>
		{
			private readonly ICollection<T> _collection;

			public CollectionWrapper(ICollection<T> collection)
			{
				_collection = collection;
			}

			public int Count => _collection.Count;

			public bool IsReadOnly => true;

			public int IndexOf(T item)
			{
				var comparer = EqualityComparer<T>.Default;

				var index = 0;
				foreach (var i in _collection)
				{
					if (comparer.Equals(i, item))
					{
						return index;
					}

					index++;
				}

				return -1;
			}

			public void Insert(int index, T item)
			{
				ExceptionHelpers.ThrowInvalidOperation(__collectionModificationNotAllowed);
			}

			public void RemoveAt(int index)
			{
				ExceptionHelpers.ThrowInvalidOperation(__collectionModificationNotAllowed);
			}

			public T this[int index]
			{
				// Walks the collection while counting items. For index 2 over a, b, c it returns c
				// on the third step, while index 3 runs past the end and throws. Negative indexes
				// are rejected before any enumeration.
				get
				{
					if (index < 0)
					{
						ExceptionHelpers.ThrowArgumentOutOfRange("Item[" + nameof(index) + "]");
					}

					var i = 0;
					foreach (var item in _collection)
					{
						if (index == i++)
						{
							return item;
						}
					}

					ExceptionHelpers.ThrowArgumentOutOfRange("Item[" + nameof(index) + "]");
					return default;
				}
				set
				{
					ExceptionHelpers.ThrowInvalidOperation(__collectionModificationNotAllowed);
				}
			}

			public void Add(T item)
			{
				ExceptionHelpers.ThrowInvalidOperation(__collectionModificationNotAllowed);
			}

			public void Clear()
			{
				ExceptionHelpers.ThrowInvalidOperation(__collectionModificationNotAllowed);
			}

			/// <summary>
			/// Contains and CopyTo defer to the wrapped collection, so they follow its own equality
			/// and copying rules rather than the default comparer used by IndexOf.
			/// </summary>
			public bool Contains(T item)
			{
				return _collection.Contains(item);
			}

			public void CopyTo(T[] array, int arrayIndex)
			{
				_collection.CopyTo(array, arrayIndex);
			}

			public bool Remove(T item)
			{
				ExceptionHelpers.ThrowInvalidOperation(__collectionModificationNotAllowed);
				return false;
			}

			public IEnumerator<T> GetEnumerator()
			{
				return _collection.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return ((System.Collections.IEnumerable)_collection).GetEnumerator();
			}
		}
	}
}
