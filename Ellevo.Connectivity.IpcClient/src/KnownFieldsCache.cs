/*
 * Builds, once per process, a lookup from field id to KnownFieldInfo by reflecting over the public
 * instance fields declared on KnownFields. For each field, the static constructor reads its
 * attributes and maps its CLR type to a wire value kind through GetValueType. It stores an entry
 * only when the field has both an id and a supported type. The map is filled before any member can
 * be used and is never changed afterwards, so AllFields and TryGetField only read it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    public static class KnownFieldsCache
    {
        private static readonly Dictionary<string, KnownFieldInfo> __fieldsMap;
        /// <summary>
        /// This must be declared before __map, because static initializers run in textual order and
        /// __map reads this field while it is being built.
        /// </summary>
        private static readonly Type __doubleType = typeof(double);
        /// <summary>
        /// Ordered type-to-kind table that is searched linearly. Double maps to Double here, but
        /// becomes Price when the field carries the price attribute.
        /// </summary>
        private static readonly KeyValuePair<Type, MvFieldType>[] __map =
        {
            Make(__doubleType, MvFieldType.Double),
            Make(typeof(int), MvFieldType.Int32),
            Make(typeof(long), MvFieldType.Int64),
            Make(typeof(DateTime), MvFieldType.DateTime),
            Make(typeof(string), MvFieldType.String),
            Make(typeof(bool), MvFieldType.Boolean),
            Make(typeof(Date), MvFieldType.Date),
            Make(typeof(TimeOfDay), MvFieldType.Time),

            Make(typeof(AnnualDate), MvFieldType.MonthDay),
        };

        /// <summary>
        /// The open Nullable&lt;&gt; definition, used to recognise and unwrap types such as
        /// double?.
        /// </summary>
        private static readonly Type __nullableType = typeof(int?).GetGenericTypeDefinition();

        static KnownFieldsCache()
        {
            __fieldsMap = new Dictionary<string, KnownFieldInfo>();
            var infos = typeof(KnownFields).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (var structField in infos)
            {
                var fieldType = structField.FieldType;

                // Skip arrays
                if (fieldType.IsArray) continue;

                var atts = structField.GetCustomAttributes(false);
                string uniqueId = null;
                string description = null;
                bool isPrice = false;
                bool isQty = false;
                foreach (var att in atts)
                {
                    if (att is FieldUniqueIdAttribute uid)
                    {
                        uniqueId = uid.FieldId;
                    }
                    else if (att is DescriptionAttribute desAtt)
                    {
                        description = desAtt.Description;
                    }
                    else if (att is IsPriceFieldAttribute)
                    {
                        isPrice = true;
                    }
                    else if (att is IsQuantityFieldAttribute)
                    {
                        isQty = true;
                    }
                }

                if (uniqueId != null)
                {
                    var valueType = GetValueType(fieldType, isPrice);
                    // The first field that declares a given id wins, and later duplicates are
                    // ignored instead of throwing.
                    if (valueType != null && __fieldsMap.ContainsKey(uniqueId) == false)
                    {
                        __fieldsMap[uniqueId] = new KnownFieldInfo(uniqueId, fieldType, valueType.Value, structField.Name,
                            description, isQty);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for unsupported types, which keeps the field out of the map. Example:
        /// double? with isPrice unwraps to double and yields Price; any enum, nullable or not,
        /// yields Int32; List&lt;int&gt; yields null.
        /// </summary>
        private static MvFieldType? GetValueType(Type fieldType, bool isPrice)
        {
            var type = fieldType;
            if (type.IsGenericType)
            {
                if (type.GetGenericTypeDefinition() == __nullableType)
                {
                    type = type.GetGenericArguments().First();
                }
                else
                {
                    // We don't know any other generic types that we support
                    return null;
                }
            }
            if(type.IsEnum) return MvFieldType.Int32;
            for (int i = 0; i < __map.Length; i++)
            {
                var kvp = __map[i];
                if (kvp.Key == type)
                {
                    if (kvp.Key == __doubleType && isPrice)
                    {
                        return MvFieldType.Price;
                    }
                    return kvp.Value;
                }
            }
            return null;
        }

        private static KeyValuePair<Type, MvFieldType> Make(Type type, MvFieldType fieldType)
        {
            return new KeyValuePair<Type, MvFieldType>(type, fieldType);
        }

        /// <summary>
        /// Enumerates the dictionary's values directly, in no guaranteed order.
        /// </summary>
        public static IEnumerable<KnownFieldInfo> AllFields => __fieldsMap.Values;

        /// <summary>
        /// A null id throws ArgumentNullException, as Dictionary.TryGetValue does. An unknown id
        /// returns false with a default fieldInfo.
        /// </summary>
        public static bool TryGetField(string fieldId, out KnownFieldInfo fieldInfo)
        {
            return __fieldsMap.TryGetValue(fieldId, out fieldInfo);
        }
    }
}
