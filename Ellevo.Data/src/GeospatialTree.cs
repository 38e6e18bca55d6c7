/*
 * Exposes a geospatial tree as read-only sequences of sources, attributes and options, with sync
 * status and change notification.
 */
namespace Ellevo.Data
{
    public interface GeospatialTree : WithSynchronizationStatus, System.ComponentModel.INotifyPropertyChanged
    {
        System.Collections.Generic.IEnumerable<GeospatialSource> Sources { get; }
        System.Collections.Generic.IEnumerable<GeospatialAttribute> Attributes { get; }
        System.Collections.Generic.IEnumerable<GeospatialAttributeOption> Options { get; }
    }
}
