/*
 * Live chunk over a live collection query of daily bars; it adds nothing to LiveChunk and forwards
 * all arguments unchanged.
 */
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm
{
    internal class HistoryLiveChunk<T> : LiveChunk<ILiveCollectionQueryResult<T>, T> where T : struct, IStandardDailyBar
    {
        public HistoryLiveChunk(
            ILiveCollectionQueryResult<T> query,
            IChunkData<T> data,
            bool fixAggregatedData)
            :
                base(query, data, fixAggregatedData)
        { }
    }
}
