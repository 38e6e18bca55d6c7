/*
 * Declares a typed chunk of daily bars that covers Begin to an optional End and can be read by
 * index. It raises StorageChanged when its contents change. Its fill routines produce substitute
 * bars from neighbouring chunks by previous value, next value or interpolation.
 */
using System;
using MvData = Ellevo.Data;

namespace Storm 
{
	public interface IHistoryChunk<T> : IHistoryChunk, IIndexable<T>, IDisposable where T : struct, MvData.IStandardDailyBar
	{
		event Action<IHistoryChunk<T>, StorageChangeType> StorageChanged;

		DateTime Begin { get; }
		DateTime? End { get; }
		int Count { get; }

		/// <summary>
		/// Hides the inherited indexers, so access through this interface resolves to this one.
		/// </summary>
		new T this[int index] { get; }
		bool IsEmpty { get; }
		bool IsReady { get; }
		bool? EOD { get; }
		bool Current { get; }

		DateTime? GetEODCheckResult();

		T? FirstDailyBar { get; }
		T? LastDailyBar { get; }

		void SetFirstBar(T? bar);
		void SetLastBar(T? bar);

		bool FixAggregatedData { get; }

		/// <summary>
		/// Each fill method takes the adjacent chunk or chunks and the bars already produced, and
		/// four of the five also take the last filled date.
		/// </summary>
		System.Collections.Generic.IEnumerable<T> FillUsePrevious(IHistoryChunk<T> previous, System.Collections.Generic.IEnumerable<T> lastBars, DateTime lastDate);
		System.Collections.Generic.IEnumerable<T> FillUseNext(IHistoryChunk<T> next, System.Collections.Generic.IEnumerable<T> lastBars);
		System.Collections.Generic.IEnumerable<T> FillInterpolate(IHistoryChunk<T> previous, IHistoryChunk<T> next, System.Collections.Generic.IEnumerable<T> lastBars, DateTime lastDate);
        System.Collections.Generic.IEnumerable<T> FillInterpolateTradedDays(IHistoryChunk<T> previous, IHistoryChunk<T> next, System.Collections.Generic.IEnumerable<T> lastBars, DateTime lastDate);
		System.Collections.Generic.IEnumerable<T> FillInterpolateSkipWeekends(IHistoryChunk<T> previous, IHistoryChunk<T> next, System.Collections.Generic.IEnumerable<T> lastBars, DateTime lastDate);
	}
}
