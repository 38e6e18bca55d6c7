using QuadeRex;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    internal enum LiveCollectionMonitorUpdateType
    {
        Reset,
        ItemAdded,
        ItemChanged,
        ItemRemoved
    }

    /// <summary>
    /// A change of a monitored live collection: all its items (Reset), or one item at an index.
    /// </summary>
    internal sealed class LiveCollectionMonitorUpdate<T>
    {
        public LiveCollectionMonitorUpdate(LiveCollectionMonitorUpdateType updateType, int index, IReadOnlyList<T> items, SynchronizationStatus status, string errorMessage)
        {
            UpdateType = updateType;
            Index = index;
            Items = items;
            Status = status;
            ErrorMessage = errorMessage;
        }

        public static LiveCollectionMonitorUpdate<T> Error(string errorMessage)
            => new LiveCollectionMonitorUpdate<T>(LiveCollectionMonitorUpdateType.Reset, -1, null, SynchronizationStatus.Error, errorMessage);

        public LiveCollectionMonitorUpdateType UpdateType { get; }
        public int Index { get; }
        public IReadOnlyList<T> Items { get; }
        public SynchronizationStatus Status { get; }
        public string ErrorMessage { get; }
    }

    internal delegate void LiveCollectionQueryMonitorCallback<In, Out>(LiveCollectionQueryMonitor<In, Out> sender, LiveCollectionMonitorUpdate<Out> update);

    internal delegate void LiveCollectionQueryMonitorCallback<T>(LiveCollectionQueryMonitor<T> sender, LiveCollectionMonitorUpdate<T> update) where T : ICloneable<T>;
}
