/*
 * An iterator that never yields a value, and a helper that reads an iterator's current item or
 * falls back to the item before it. The empty iterator is a shared singleton whose movement and
 * peek calls all return the same empty optional. The helper awaits Current and calls PeekPrevious
 * only when Current has no value.
 */
using System.Buffers;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.NewRtd;
using Storm.DataSource.Options;

namespace Storm.DataSource.Series
{
	#region ISeriesIterator<T>

	internal sealed class EmptySeriesIterator<T> : ISeriesIterator<T>
	{
		/// <summary>
		/// A single shared instance is enough because the class holds no state; the private
		/// constructor prevents any other instances.
		/// </summary>
		public static EmptySeriesIterator<T> Instance { get; } = new EmptySeriesIterator<T>();

		private EmptySeriesIterator()
		{
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Each call wraps the result in an already-completed ValueTask, so awaiting it never
		/// suspends.
		/// </summary>
		public ValueTask<Optional<FieldValue<T>>> Current() => new ValueTask<Optional<FieldValue<T>>>(EmptyOptional<FieldValue<T>>.Instance);
		public ValueTask<Optional<FieldValue<T>>> Next() => new ValueTask<Optional<FieldValue<T>>>(EmptyOptional<FieldValue<T>>.Instance);
		public ValueTask<Optional<FieldValue<T>>> PeekNext() => new ValueTask<Optional<FieldValue<T>>>(EmptyOptional<FieldValue<T>>.Instance);
		public ValueTask<Optional<FieldValue<T>>> PeekPrevious() => new ValueTask<Optional<FieldValue<T>>>(EmptyOptional<FieldValue<T>>.Instance);
		public ValueTask<Optional<FieldValue<T>>> Previous() => new ValueTask<Optional<FieldValue<T>>>(EmptyOptional<FieldValue<T>>.Instance);
	}

	internal static class SeriesIteratorExtensions
	{
		public static async ValueTask<Optional<T>> CurrentOrPeekPrevious<T>(this IAsyncIterator<T> iterator)
		{
			Optional<T> res = await iterator.Current();
			// The previous item is only peeked, so the iterator's position is not moved by this
			// fallback.
			if (!res.HasValue)
			{
				res = await iterator.PeekPrevious();
			}
			return res;
		}
	}
	#endregion
}
