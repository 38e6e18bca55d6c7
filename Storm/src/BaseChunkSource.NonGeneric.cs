/*
 * Turns a date into a chunk's time span through the abstract GetChunkTimeSpan, then uses that span
 * to step between neighbouring chunks in a list. A neighbour counts only if its boundary matches
 * the span computed from the current chunk; otherwise -1 is returned.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm
{
	public abstract class BaseChunkSource : IChunkSource
	{
		public abstract IHistoryChunk MakeChunk(SymbolData symbol, DateTime? date);

		public abstract AsyncQueryResult<HistoryBar> MakeLastNDatesQuery(SymbolData symbol, int days);

		public abstract Tuple<DateTime, DateTime?> GetChunkTimeSpan(DateTime? date);

		/// <summary>
		/// The next entry must begin exactly at the span holding the day after this chunk's End; a
		/// gap or overlap returns -1, as does stepping past the list's end.
		/// </summary>
		public int GetNextChunkIndex(IList<IHistoryChunk> chunks, int currentIndex)
		{
			var chunk = chunks[currentIndex];
			++currentIndex;
			if (currentIndex >= chunks.Count)
				return -1;
			var timeSpan = GetNextChunkTimeSpan(chunk);
			if (chunks[currentIndex].Begin != timeSpan.Item1)
				return -1;

			return currentIndex;
		}

		/// <summary>
		/// An EOD chunk throws before any bounds check; a previous span with a null end also gives
		/// -1.
		/// </summary>
		public int GetPrevChunkIndex(IList<IHistoryChunk> chunks, int currentIndex)
		{
			var chunk = chunks[currentIndex];

			if (chunk.EOD ?? false)
				throw new System.Exception("Invalid request");

			--currentIndex;
			if (currentIndex < 0)
				return -1;
			var timeSpan = GetPrevChunkTimeSpan(chunk);
			if (timeSpan.Item2 == null || chunks[currentIndex].End != timeSpan.Item2.Value)
				return -1;

			return currentIndex;
		}

		public Tuple<DateTime, DateTime?> GetNextChunkTimeSpan(IHistoryChunk chunk)
		{
			if (chunk.End == null)
				throw new System.Exception("Invalid request");

			// Time of day is dropped, so an End of 10:30 on the 5th asks for the span containing
			// midnight on the 6th.
			return GetChunkTimeSpan(chunk.End.Value.Date.AddDays(1.0));
		}

		public Tuple<DateTime, DateTime?> GetPrevChunkTimeSpan(IHistoryChunk chunk)
		{
			if (chunk.EOD ?? false)
				throw new System.Exception("Invalid request");

			return GetChunkTimeSpan(chunk.Begin.AddDays(-1.0));
		}

		#region Nested types

		protected class ChunkData : IChunkData
		{
			public DateTime Begin { get; private set; }

			public DateTime? End { get; private set; }

			public SymbolData Symbol { get; private set; }

			private Func<SymbolData, int, AsyncQueryResult<HistoryBar>> _checkFunc;

			public ChunkData(DateTime begin, DateTime? end, SymbolData symbol, Func<SymbolData, int, AsyncQueryResult<HistoryBar>> checkFunc)
			{
				Begin = begin;
				End = end;
				Symbol = symbol;
				_checkFunc = checkFunc;
			}

			/// <summary>
			/// The 3 goes to the int parameter, which matches the (symbol, days) shape of
			/// MakeLastNDatesQuery.
			/// </summary>
			public AsyncQueryResult<HistoryBar> MakeCheckQuery()
			{
				return _checkFunc(Symbol, 3);
			}
		}

		#endregion
	}
}
