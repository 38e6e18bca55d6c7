/*
 * Caches the public DynamicField method of FieldCollectionExtensionMethods, looked up by name once
 * at type initialization.
 */
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class InternalReflectedData
    {
        public static readonly MethodInfo DynamicFieldMethod = typeof(FieldCollectionExtensionMethods).GetMethod("DynamicField");
    }
}
