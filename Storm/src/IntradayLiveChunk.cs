/*
 * Intraday live chunk that accepts a LiveCollectionQueryResult keyed by KnownFields with nullable
 * DateTime. It passes that query to HistoryLiveChunk with fixAggregatedData set to false. Like
 * IntradayChunk, it overrides every fill mode to return an empty sequence, so live intraday data
 * never receives filled bars.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
namespace Storm
{
    internal class IntradayLiveChunk<T> : HistoryLiveChunk<T> where T : struct, IStandardDailyBar
    {
        /// <summary>
        /// The concrete query type is narrower than the base's interface parameter; aggregated data
        /// is never fixed here.
        /// </summary>
        public IntradayLiveChunk(
            LiveCollectionQueryResult<KnownFields, DateTime?, T> query,
            IChunkData<T> data
            ) :
            base(query, data, false)
        { }

        public override IEnumerable<T> FillUsePrevious([CanBeNull]IHistoryChunk<T> previous,
            IEnumerable<T> lastBars, DateTime lastDate)
        {
            // No bars are carried forward from the previous chunk.
            return EmptyEnumerable<T>.Instance;
        }

        public override IEnumerable<T> FillUseNext([CanBeNull]IHistoryChunk<T> previous, IEnumerable<T> lastBars)
        {
            // Filling from the next values returns nothing.
            return EmptyEnumerable<T>.Instance;
        }

        public override IEnumerable<T> FillInterpolate([CanBeNull] IHistoryChunk<T> previous, [CanBeNull] IHistoryChunk<T> next,
            IEnumerable<T> lastBars, DateTime lastDate)
        {
            // Interpolation between neighbours is skipped.
            return EmptyEnumerable<T>.Instance;
        }

        public override IEnumerable<T> FillInterpolateTradedDays([CanBeNull] IHistoryChunk<T> previous, [CanBeNull]IHistoryChunk<T> next,
            IEnumerable<T> lastBars, DateTime lastDate)
        {
            // Traded-day interpolation yields an empty sequence.
            return EmptyEnumerable<T>.Instance;
        }

        public override IEnumerable<T> FillInterpolateSkipWeekends([CanBeNull] IHistoryChunk<T> previous, [CanBeNull]IHistoryChunk<T> next,
            IEnumerable<T> lastBars, DateTime lastDate)
        {
            // Weekend-skipping interpolation also yields nothing.
            return EmptyEnumerable<T>.Instance;
        }
    }
}
