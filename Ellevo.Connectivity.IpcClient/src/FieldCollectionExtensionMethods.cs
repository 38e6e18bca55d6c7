/*
 * Adds a generic DynamicField extension that always returns T's default value.
 */
namespace Ellevo.Connectivity.IpcClient
{
    public static class FieldCollectionExtensionMethods
    {
        public static T DynamicField<T>(this FieldCollectionMarker row, string fieldName)
        {
            return default(T);
        }
    }
}
