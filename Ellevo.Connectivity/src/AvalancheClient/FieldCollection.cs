using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    // Base of the Avalanche field sets that queries select from (see QueryExtensions)
    public abstract class FieldCollection : FieldCollectionMarker
    {
    }
}
