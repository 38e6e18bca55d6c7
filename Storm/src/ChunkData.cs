/*
 * Nested ChunkData holds a chunk's date range and symbol, plus a factory for last-N-dates queries.
 * MakeCheckQuery calls that factory with the stored symbol and a fixed count of 3. The class
 * controls chunk status only, not the bars themselves.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
namespace Storm
{
    public abstract partial class BaseChunkSource<T> where T : struct, IStandardDailyBar
    {
        /// <summary>
        /// Used for the datetime-based chunk construction.
        /// Only /controls/ chunk status and eod-fashion, not the chunk history content.
        /// </summary>
        protected class ChunkData : IChunkData<T>
        {
            /// <summary>
            /// Has the same shape as MakeLastNDatesQuery (symbol, count), so a source can pass that
            /// method here.
            /// </summary>
            private readonly Func<SymbolData, int, AsyncQueryResult<T>> _checkFunc;

            public DateTime Begin { get; private set; }

            public DateTime? End { get; private set; }

            public SymbolData Symbol { get; private set; }

            public ChunkData(
                DateTime begin,
                DateTime? end,
                SymbolData symbol,
                Func<SymbolData, int, AsyncQueryResult<T>> checkFunc)
            {
                this.Begin = begin;
                this.End = end;
                this.Symbol = symbol;
                _checkFunc = checkFunc;
            }

            public IAsyncQueryResult<T> MakeCheckQuery()
            {
                // Always asks the factory for the last 3 dates of the stored symbol.
                return _checkFunc(Symbol, 3);
            }
        }
    }
}
