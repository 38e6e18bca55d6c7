/*
 * Builds lookup tables, once for each closed type T, from T's public fields marked with
 * FieldUniqueIdAttribute to their ids. The lookup methods return null on a miss. The static
 * constructor reflects over the fields, keeps those with a non-empty id, and derives three
 * read-only maps: field to id, field name to id, and id back to field. CustomField is a name and
 * type pair with value equality.
 */
using QuadeRex.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
    public class CustomField
    {
        public readonly string Name;
        public readonly CustomFieldType Type;
        public CustomField(string name, CustomFieldType type)
        {
            Name = name;
            Type = type;
        }

        public override bool Equals(object other)
        {
            var cf = other as CustomField;
            return cf != null
                && Name == cf.Name
                && Type == cf.Type;
        }

        /// <summary>
        /// Combines both parts that Equals compares, so equal instances hash alike; a null Name
        /// throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode() ^ Type.GetHashCode();
        }
    }
    public static class FieldMap<T>
    {
        private static readonly ReadOnlyMap<FieldInfo, string> __fieldMap;
        private static readonly ReadOnlyMap<string, string> __fieldNameMap;
        private static readonly ReadOnlyMap<string, FieldInfo> __mtfieldNameMap;

        static FieldMap()
        {
            // GetFields returns public fields only, and the first FieldUniqueIdAttribute on each
            // supplies its id. Fields with no attribute or an empty id are dropped.
            var fields = typeof(T).GetFields()
                .Select(fieldInfo => new
                {
                    fieldInfo = fieldInfo,
                    fieldId = (fieldInfo.GetCustomAttributes(typeof(FieldUniqueIdAttribute), false) as object[])?.FirstOrDefault() as FieldUniqueIdAttribute
                })
                .Where(a => !string.IsNullOrEmpty(a.fieldId?.FieldId))
                .Select(a => new KeyValuePair<FieldInfo, string>(a.fieldInfo, a.fieldId.FieldId))
                .ToArray();

            __fieldMap = new ReadOnlyMap<FieldInfo, string>(fields);
            __fieldNameMap = new ReadOnlyMap<string, string>(fields.Select(field => new KeyValuePair<string, string>(field.Key.Name, field.Value)));
            // Several fields can share one id, so the reverse map keeps only the first field of
            // each group.
            __mtfieldNameMap = new ReadOnlyMap<string, FieldInfo>(fields.GroupBy(field => field.Value).Select(group => new KeyValuePair<string, FieldInfo>(group.Key, group.First().Key)));
        }

        public static string GetFieldName(FieldInfo fieldInfo)
        {
            if (__fieldMap.TryGetValue(fieldInfo, out var fieldName))
            {
                return fieldName;
            }

            return null;
        }

        /// <summary>
        /// Takes a C# field name, not an id, and returns that field's id.
        /// </summary>
        public static string GetFieldName(string fieldName)
        {
            if (__fieldNameMap.TryGetValue(fieldName, out var name))
            {
                return name;
            }

            return null;
        }

        /// <summary>
        /// Reverse lookup from id to field; null when no kept field carries that id.
        /// </summary>
        public static FieldInfo GetFieldInfo(string fieldId)
        {
            if (__mtfieldNameMap.TryGetValue(fieldId, out var fieldInfo))
            {
                return fieldInfo;
            }

            return null;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class UnitCurrencyConvertibleAttribute : System.Attribute
    {

    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class FieldUniqueIdAttribute : System.Attribute
    {
        /// <summary>
        /// The id FieldMap reads for each marked field; null or empty ids are ignored there.
        /// </summary>
        public readonly string FieldId;

        public FieldUniqueIdAttribute(string fieldId)
        {
            FieldId = fieldId;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class IsPriceFieldAttribute : System.Attribute
    {

    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class IsQuantityFieldAttribute : System.Attribute
    {

    }
}
