using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal enum LiveCollectionMonitorUpdateType
    {
        Reset,
        ItemAdded,
        ItemChanged,
        ItemRemoved,
        Error
    }

    internal delegate void LiveCollectionQueryMonitorCallback<In, Out>(LiveCollectionQueryMonitor<In, Out> sender, LiveCollectionMonitorUpdate<Out> update);

    internal delegate void LiveCollectionQueryMonitorCallback<T>(LiveCollectionQueryMonitor<T> sender, LiveCollectionMonitorUpdate<T> update) where T : ICloneable<T>;
}
