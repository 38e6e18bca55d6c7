/*
 * Declares sources that build history chunks for a symbol and date and move between chunks by list
 * index or by time span; the generic form adds bar-typed chunks and a query for the last N dates.
 */
using System;
using System.Collections.Generic;
using MvData = Ellevo.Data;

namespace Storm {
    public interface IChunkSource
    {
		IHistoryChunk MakeChunk(MvData.SymbolData symbol, DateTime? date);
    }

	public interface IChunkSource<T> : IChunkSource where T : struct, MvData.IStandardDailyBar
	{
		int GetNextChunkIndex(IList<IHistoryChunk<T>> chunks, int currentIndex);
		int GetPrevChunkIndex(IList<IHistoryChunk<T>> chunks, int currentIndex);

		Tuple<DateTime, DateTime?> GetChunkTimeSpan(DateTime? date);
		Tuple<DateTime, DateTime?> GetNextChunkTimeSpan(IHistoryChunk<T> chunk);
		Tuple<DateTime, DateTime?> GetPrevChunkTimeSpan(IHistoryChunk<T> chunk);

		/// <summary>
		/// Hides the untyped MakeChunk so callers holding the generic interface get a typed chunk.
		/// </summary>
		new IHistoryChunk<T> MakeChunk(MvData.SymbolData symbol, DateTime? date);
        Ellevo.Connectivity.IpcClient.AsyncQueryResult<T> MakeLastNDatesQuery(MvData.SymbolData symbol, int days);
	}
}
