namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Base of the row types whose fields carry server field ids (<see cref="FieldUniqueIdAttribute"/>);
    /// <see cref="FieldCollectionExtensionMethods.DynamicField{T}"/> names a field that has no member.
    /// </summary>
    public abstract class FieldCollectionMarker
    {
    }
}
