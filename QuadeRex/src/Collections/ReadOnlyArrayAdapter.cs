/*
 * Exposes a replaceable array as a read-only list that raises change notifications. A private
 * Adapter implements IList<T> over a nullable array and is passed to the ReadOnlyCollection base.
 * Because of that, assigning a new array through the Array property changes what the base reads
 * without rebuilding the wrapper. Replacing the array raises a reset. Edits made directly inside
 * the current array are not detected, so the owner reports them by calling
 * RaiseCollectionReplaceNotification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace QuadeRex.Collections
{
	public class ReadOnlyArrayAdapter<T>
		: System.Collections.ObjectModel.ReadOnlyCollection<T>,
			IReadOnlyListEx<T>,
			IReadOnlyObservableList<T>
	{
		private readonly Adapter _adapter;

		private ReadOnlyArrayAdapter(Adapter adapter)
			: base(adapter)
		{
			_adapter = adapter;
		}

		/// <summary>
		/// The setter compares references, so assigning the same array again raises nothing; only a
		/// different instance, or null, triggers a reset.
		/// </summary>
		public T[]? Array
		{
			get => _adapter.Array;
			set
			{
				if (value != _adapter.Array)
				{
					_adapter.Array = value;
					RaiseCollectionResetNotification();
				}
			}
		}

		public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// A null argument is replaced by the helper's all-properties args, so listeners never
		/// receive a null event argument.
		/// </summary>
		private void RaisePropertyChanged(PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(
				this,
				e ?? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
		}

		private void RaiseCollectionChanged(
			System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			CollectionChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Raises the indexer and Count property changes before the Reset collection event, so
		/// bound listeners refresh both values as well as the contents.
		/// </summary>
		public void RaiseCollectionResetNotification()
		{
			RaisePropertyChanged(NotifyPropertyChangedHelpers.ItemIndexerPropertyArgs);
			RaisePropertyChanged(NotifyPropertyChangedHelpers.CollectionCountPropertyArgs);
			RaiseCollectionChanged(
				new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
					System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Reads the new item back from the array at index, so call this after the element has been
		/// written, with oldItem captured beforehand. Count is not re-announced because a
		/// replacement keeps the length.
		/// </summary>
		public void RaiseCollectionReplaceNotification(int index, T oldItem)
		{
			RaisePropertyChanged(NotifyPropertyChangedHelpers.ItemIndexerPropertyArgs);

			var item = _adapter[index];

			RaiseCollectionChanged(
				new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
					System.Collections.Specialized.NotifyCollectionChangedAction.Replace,
					item,
					oldItem,
					index));
		}

		/// <summary>
		/// Starts with a null array, which the adapter treats as an empty list until Array is
		/// assigned.
		/// </summary>
		public static ReadOnlyArrayAdapter<T> Create()
		{
			return new ReadOnlyArrayAdapter<T>(new Adapter());
		}

		public static ReadOnlyArrayAdapter<T> Create(T[] array)
		{
			return new ReadOnlyArrayAdapter<T>(new Adapter { Array = array });
		}

		/// <summary>
		/// Treats a null Array as empty: Count is 0, IndexOf returns -1 and enumeration yields
		/// nothing, while the indexer throws. Every mutator throws NotSupported.
		/// </summary>
		private sealed class Adapter : IList<T>
		{
			private const string __readOnlyExceptionMessage =
				"The collection is read only.";

			public T[]? Array { get; set; }

			public T this[int index]
			{
				get
				{
					if (Array == null)
					{
						Diagnostics.ExceptionHelpers
							.ThrowIndexOutOfRange("Adapted array is 'null'.");
					}

					return Array[index];
				}
				set
				{
					Diagnostics.ExceptionHelpers.ThrowNotSupported(__readOnlyExceptionMessage);
				}
			}

			public int Count => Array?.Length ?? 0;

			public bool IsReadOnly => true;

			/// <summary>
			/// Linear scan with the default equality comparer, returning the first matching
			/// position.
			/// </summary>
			public int IndexOf(T item)
			{
				if (Array != null)
				{
					var comparer = EqualityComparer<T>.Default;
					for (var i = 0; i < Array.Length; i++)
					{
						if (comparer.Equals(item, Array[i]))
						{
							return i;
						}
					}
				}

				return -1;
			}

			public bool Contains(T item)
			{
				return IndexOf(item) >= 0;
			}

			public void CopyTo(T[] array, int arrayIndex)
			{
				// We specifically do not check if array is null since the underlying
				// implementation of this method will throw an appropriate exception.
				Array?.CopyTo(array, arrayIndex);
			}

			void IList<T>.Insert(int index, T item)
			{
				Diagnostics.ExceptionHelpers.ThrowNotSupported(__readOnlyExceptionMessage);
			}

			void IList<T>.RemoveAt(int index)
			{
				Diagnostics.ExceptionHelpers.ThrowNotSupported(__readOnlyExceptionMessage);
			}

			void ICollection<T>.Add(T item)
			{
				Diagnostics.ExceptionHelpers.ThrowNotSupported(__readOnlyExceptionMessage);
			}

			void ICollection<T>.Clear()
			{
				Diagnostics.ExceptionHelpers.ThrowNotSupported(__readOnlyExceptionMessage);
			}

			bool ICollection<T>.Remove(T item)
			{
				Diagnostics.ExceptionHelpers.ThrowNotSupported(__readOnlyExceptionMessage);
				return false;
			}

			public IEnumerator<T> GetEnumerator()
			{
				return (Array ?? EmptyEnumerable<T>.Instance).GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return (Array ?? EmptyEnumerable<T>.Instance).GetEnumerator();
			}
		}
	}
}
