/*
 * Declares chunk-level contracts: an event payload naming a changed chunk and how it changed, a
 * chunk's date span with a check query, and a live, indexable chunk that raises bar changes.
 */
using System;
using QuadeRex;

namespace Storm
{
    public struct ChunkChangeEventArgs
    {
        public IHistoryChunk Source;
        public StorageChangeType ChangeType;
    }

    public interface IChunkData
    {
        DateTime Begin { get;}
        DateTime? End { get; }
        Ellevo.Connectivity.IpcClient.AsyncQueryResult<HistoryBar> MakeCheckQuery();
    }

    internal interface ILiveChunk : IHistoryChunk, IIndexable<HistoryBar>, IDisposable
    {
        event Action<IHistoryChunk, DateTime?> BarChanged;
    }
}
