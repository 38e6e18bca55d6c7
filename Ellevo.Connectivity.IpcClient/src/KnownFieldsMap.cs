/*
 * Translates between KnownFields members and server field names by delegating to
 * FieldMap<KnownFields>. Only the string overload checks its input first: a null or empty name
 * returns null without any lookup.
 */
using QuadeRex;
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
    public static class KnownFieldsMap
    {
        public static string GetFieldName(FieldInfo fieldInfo)
        {
            return FieldMap<KnownFields>.GetFieldName(fieldInfo);
        }

        public static string GetFieldName(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return null;

            return FieldMap<KnownFields>.GetFieldName(fieldName);
        }

        public static FieldInfo GetFieldInfoFromGvFieldName(string gvFieldName)
        {
            return FieldMap<KnownFields>.GetFieldInfo(gvFieldName);
        }
    }
}
