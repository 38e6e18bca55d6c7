/*
 * Abstract chunk source for daily-bar types. Derived classes supply three things: how to build a
 * chunk, how to build a last-N-dates query, and the time span that a date falls in. This base uses
 * that span function to find a chunk's neighbours in an ordered chunk list. A list entry counts as
 * a neighbour only if its boundary equals the computed span's boundary exactly. Otherwise -1 is
 * returned, which tells the caller a new chunk is needed.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
namespace Storm
{
    public abstract partial class BaseChunkSource<T> : IChunkSource<T> where T: struct, IStandardDailyBar
    {
        protected static DateTime FutureStopDate
        {
            // If today's year is Y, this is 1 January of year Y+100, a stop date far beyond any
            // real data.
            get { return new DateTime(DateTime.Today.Year + 100, 1,1); }
        }

        #region IChunkService
        public abstract IHistoryChunk<T> MakeChunk(SymbolData symbol, DateTime? date);

        public abstract AsyncQueryResult<T> MakeLastNDatesQuery(SymbolData symbol, int days);

        public abstract Tuple<DateTime, DateTime?> GetChunkTimeSpan(DateTime? date);

        public int GetNextChunkIndex(IList<IHistoryChunk<T>> chunks, int currentIndex)
        {
            var currentChunk = chunks[currentIndex];
            currentIndex++;
            if (currentIndex >= chunks.Count) //We need to create a new chunk
            {
                return -1;
            }
            var nextTimeSpan = GetNextChunkTimeSpan(currentChunk);
            // Returns the next index only when that chunk begins exactly where the span after the
            // current chunk begins; any gap gives -1.
            return chunks[currentIndex].Begin == nextTimeSpan.Item1 ? currentIndex : -1;
        }

        public int GetPrevChunkIndex(IList<IHistoryChunk<T>> chunks, int currentIndex)
        {
            var curChunk = chunks[currentIndex];
            // A chunk flagged as end of data has nothing before it, so asking for its predecessor
            // throws.
            if (curChunk.EOD == true) //We are at the end of the data
                throw new Exception("Invalid request");
            currentIndex--;
            if (currentIndex < 0)
            {
                return -1;
            }
            var prevTimeSpan = GetPrevChunkTimeSpan(curChunk);
            // The computed previous span must have an end, and the preceding list entry must end
            // exactly there; an open-ended span or a mismatch gives -1.
            return prevTimeSpan.Item2.HasValue && chunks[currentIndex].End == prevTimeSpan.Item2 ? currentIndex : -1;
        }

        public Tuple<DateTime, DateTime?> GetNextChunkTimeSpan(IHistoryChunk<T> chunk)
        {
            if (!chunk.End.HasValue)
                throw new Exception("Invalid request");
            // An open-ended chunk has no next span; otherwise the next span is the one containing
            // the day after the chunk's End date.
            return GetChunkTimeSpan(chunk.End.Value.Date.AddDays(1));
        }

        public Tuple<DateTime, DateTime?> GetPrevChunkTimeSpan(IHistoryChunk<T> chunk)
        {
            if (chunk.EOD == true)
                throw new Exception("Invalid request");
            return GetChunkTimeSpan(chunk.Begin.AddDays(-1));
        }

        #endregion
        /// <summary>
        /// This explicit non-generic interface member forwards to the generic MakeChunk, so callers
        /// holding only IChunkSource get the same chunk.
        /// </summary>
        IHistoryChunk IChunkSource.MakeChunk(SymbolData symbol, DateTime? date)
        {
            return this.MakeChunk(symbol, date);
        }  
    }
}
