/*
 * Converts members marked with SaveableAttribute to and from a single settings string. Save walks
 * an object's public read/write properties and writable fields and turns each into a "name=value"
 * entry, or a bare "name" for null. It expands Deep members into entries for their nested
 * properties, all in one flat key space. Save then terminates, splits, passes through Enquote and
 * joins the entries with '&'. Load parses that string into a name-to-value dictionary with
 * GetKeyValuePairs and assigns parsed values, declared defaults or nested values back to the same
 * members. Conversion of single values to and from text is delegated to ToAndFromString<T>, found
 * by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Storm.Layout
{
    public static class PropertyStore
    {
        /// <summary>
        /// Split yields pieces strictly shorter than this, so a piece of exactly 255 characters is
        /// still halved, into 127 and 128.
        /// </summary>
        private const int _maxStringLength = 255;
        /// <summary>
        /// GetKeyValuePairs removes every occurrence of this sequence from a parsed value, so the
        /// text 12"&amp;"3 between '=' and the terminator is read as 123.
        /// </summary>
        public const string TextParameterConcatenationPattern = "\"&\"";

        /// <summary>
        /// Returns an empty string when no member produced an entry, for example when every Shallow
        /// value equals its declared default or its formatting threw.
        /// </summary>
        public static string Save(object obj)
        {
            var type = obj.GetType();
            var list = new List<string>();

            foreach (var field in GetPublicFieldsAndProperties(type))
            {
                var attr = Attribute.GetCustomAttribute(field, typeof(SaveableAttribute)) as SaveableAttribute;
                if (attr != null)
                {
                    object fieldValue = null;
                    Type fieldType = null;
                    GetMemberValueAndType(obj, field, out fieldValue, out fieldType);
                    // Resolve maps SaveType.Property to Deep or Shallow from the declared member
                    // type; any other attribute type is kept, and one that is neither Shallow nor
                    // Deep matches no branch below.
                    var saveType = Resolve(attr.Type, fieldType);

                    if (saveType == SaveType.Shallow)
                    {
                        var shallowProperty = SaveObjectShallow(fieldValue, fieldType, field.Name, attr);
                        if (shallowProperty != null)
                        {
                            list.Add(shallowProperty);
                        }
                    }
                    else if (saveType == SaveType.Deep)
                    {
                        // A Deep member must hold a non-null object because SaveObjectDeep reads
                        // its runtime type; its entries use the nested property names as keys.
                        list.AddRange(SaveObjectDeep(fieldValue));
                    }
                }
            }

            if (list.Count > 0)
            {
                // The ';' terminator is appended before splitting, so it ends up in the last piece
                // of its entry.
                return list
                   .Select(x => x + ';')
                   .SelectMany(Split)
                   .Select(StringExtensions.Enquote)
                   .Aggregate((x, y) => x + '&' + y);
            }

            return string.Empty;
        }

        /// <summary>
        /// Halves recursively until every piece is under the limit, keeping order; a 600-character
        /// entry becomes 300 and 300, then four pieces of 150.
        /// </summary>
        private static IEnumerable<string> Split(string value)
        {
            if (value.Length < _maxStringLength)
            {
                yield return value;
            }
            else
            {
                int half = value.Length / 2;
                var firstHalf = Split(value.Substring(0, half));
                var secondHalf = Split(value.Substring(half));
                foreach (string str in firstHalf.Concat(secondHalf))
                {
                    yield return str;
                }
            }
        }

        private static string Format(object obj)
        {
            // Uses the runtime type of the value, so a derived object is formatted by its own
            // ToAndFromString specialisation, not the declared member type's.
            var type = obj.GetType();
            var field =
                typeof(ToAndFromString<>)
                    .MakeGenericType(type)
                    .GetField("Format")
                    .GetValue(null);

            // The static Format field holds an object with a public Invoke method, called
            // reflectively because the type argument is only known at run time.
            return (string)field.GetType().InvokeMember(
                "Invoke",
                BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Instance,
                null,
                field,
                new object[] { obj });
        }

        private static object Parse(string value, Type type)
        {
            // A nullable type is parsed through its underlying type, so an int? member uses the
            // int parser.
            var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
            var field =
                typeof(ToAndFromString<>).MakeGenericType(underlyingType)
                                         .GetField("Parse")
                                         .GetValue(null);
            return field.GetType().InvokeMember(
                "Invoke",
                BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Instance,
                null,
                field,
                new object[] { value });
        }

        /// <summary>
        /// Properties come first, then fields; read-only properties and readonly fields are left
        /// out, since Load writes back every member it visits.
        /// </summary>
        private static IEnumerable<MemberInfo> GetPublicFieldsAndProperties(Type type)
        {
            IEnumerable<PropertyInfo> properties =
                type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite);

            IEnumerable<MemberInfo> fields =
                type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => !f.IsInitOnly);

            return properties.Concat<MemberInfo>(fields);
        }

        /// <summary>
        /// Reports the declared member type, not the runtime type of the value; any member that is
        /// not a property is handled as a field.
        /// </summary>
        private static void GetMemberValueAndType(
            object obj,
            MemberInfo member,
            out object value,
            out Type type)
        {
            if (member.MemberType == MemberTypes.Property)
            {
                PropertyInfo p = member as PropertyInfo;
                value = p.GetValue(obj, null);
                type = p.PropertyType;
            }
            else
            {
                FieldInfo f = member as FieldInfo;
                value = f.GetValue(obj);
                type = f.FieldType;
            }
        }

        private static SaveType Resolve(SaveType saveType, Type type)
        {
            if (saveType != SaveType.Property)
                return saveType;
            // For example a List<int> member resolves to Deep, while string, int[], int or any
            // struct resolves to Shallow.
            return (type.IsClass || type.IsInterface) && type != typeof(string) && !type.IsArray ? SaveType.Deep : SaveType.Shallow;
        }

        private static string SaveObjectShallow(object obj, Type type, string name, SaveableAttribute saveable)
        {
            // The static object.Equals compares boxed values by value, and a null value matches a
            // null default.
            if (saveable != null && saveable.HasDefaultValue && Equals(saveable.DefaultValue, obj))
            {
                return null;
            }

            string value = null;

            try
            {
                if (obj != null)
                {
                    string formatted = null;
                    if (type.IsArray)
                    {
                        formatted = SaveArray(obj);
                    }
                    else
                    {
                        formatted = Format(obj);
                    }
                    value = string.Format("{0}={1}", name, formatted);
                }
                else
                {
                    // A null value is written as the bare name, which GetKeyValuePairs reads back
                    // as a key with a null value.
                    value = name;
                }

            }
            catch
            {
            }

            // An exception while formatting leaves value null, so the member is left out of the
            // output.
            return value;
        }

        /// <summary>
        /// Wraps each formatted element in single quotes and writes a null element as nothing, so
        /// {1, null, 3} becomes '1',,'3' and an empty array becomes an empty string.
        /// </summary>
        private static string SaveArray(object obj)
        {
            var output = new List<string>();
            foreach (var item in (Array) obj)
            {
                var formattedValue =
                    item != null ? string.Format("'{0}'", Format(item)) : string.Empty;

                output.Add(formattedValue);
            }

            return string.Join(",", output.ToArray());
        }

        /// <summary>
        /// Yields every read/write public property of the nested object except those marked Skip;
        /// properties without a SaveableAttribute are included and never dropped as defaults.
        /// </summary>
        private static IEnumerable<string> SaveObjectDeep(object obj)
        {
            var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var property in properties.Where(p => p.CanRead && p.CanWrite))
            {
                var attribute = Attribute.GetCustomAttribute(property, typeof(SaveableAttribute)) as SaveableAttribute;
                if (attribute != null && attribute.Type == SaveType.Skip)
                {
                    continue;
                }

                var shallowProperty = SaveObjectShallow(property.GetValue(obj, null), property.PropertyType, property.Name, attribute);
                if (shallowProperty == null)
                {
                    continue;
                }

                yield return shallowProperty;
            }
        }

        /// <summary>
        /// Members absent from the string keep their current value unless they are Shallow with a
        /// declared default, and a value that fails to parse also keeps the current value; every
        /// saveable member is then written back, changed or not.
        /// </summary>
        public static void Load(this object obj, string allValues)
        {
            var type = obj.GetType();
            var values = GetValuesDictionary(allValues);

            foreach (var field in GetPublicFieldsAndProperties(type))
            {
                var attr = Attribute.GetCustomAttribute(field, typeof(SaveableAttribute)) as SaveableAttribute;
                if (attr != null)
                {
                    object fieldValue = null;
                    Type fieldType = null;
                    GetMemberValueAndType(obj, field, out fieldValue, out fieldType);

                    string serialized;
                    var saveType = Resolve(attr.Type, fieldType);
                    // A key read without '=' carries a null value, which LoadObjectShallow returns
                    // as null, so a member saved as null is restored as null.
                    if (saveType == SaveType.Shallow && values.TryGetValue(field.Name, out serialized))
                    {
                        object loaded;
                        if (LoadObjectShallow(fieldType, field.Name, serialized, out loaded))
                        {
                            fieldValue = loaded;
                        }
                    }
                    else if (saveType == SaveType.Shallow && attr.HasDefaultValue)
                    {
                        fieldValue = attr.DefaultValue;
                    }
                    else if (saveType == SaveType.Deep)
                    {
                        // The existing nested object is filled in place and then assigned back, so
                        // a Deep member must already hold an instance.
                        LoadObjectDeep(fieldValue, values);
                    }

                    if (field.MemberType == MemberTypes.Property)
                    {
                        ((PropertyInfo)field).SetValue(obj, fieldValue, null);
                    }
                    else
                    {
                        (field as FieldInfo).SetValue(obj, fieldValue);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty string yields the shared empty dictionary; a key that appears twice
        /// makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, string> GetValuesDictionary(string allValues)
        {
            if (string.IsNullOrEmpty(allValues))
            {
                return EmptyDictionary<string, string>.Value;
            }

            var serializedPairs = GetKeyValuePairs(allValues);
            var values = new Dictionary<string, string>();
            serializedPairs.Iter(pair => values.Add(pair.Item1, pair.Item2));
            return values;
        }

        private static bool LoadObjectShallow(Type type, string name, string value, out object result)
        {
            bool success = false;

            try
            {
                if (value == null)
                {
                    result = null;
                }
                else if (type.IsArray)
                {
                    // An empty string gives an empty array, matching what SaveArray writes for
                    // zero elements.
                    var values = value.Length == 0 ? new string[0] : value.Split(',');
                    var elementType = type.GetElementType();
                    result = LoadArray(elementType, values);
                }
                else
                {
                    var fieldType = Nullable.GetUnderlyingType(type) ?? type;
                    result = Parse(value, fieldType);
                }
                // success is set only after parsing completes, so any exception returns false with
                // a null result.
                success = true;
            }
            catch
            {
                result = null;
            }

            return success;
        }

        private static object LoadArray(Type elementType, string[] values)
        {
            var array = Array.CreateInstance(elementType, values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                object value = null;
                // Only elements wrapped in single quotes are parsed; any other element stores
                // null, which gives the default value for a value-type element.
                if (values[i].StartsWith("'") && values[i].EndsWith("'"))
                {
                    value = Parse(values[i].Substring(1, values[i].Length - 2), elementType);
                }
                array.SetValue(value, i);
            }
            return array;
        }

        /// <summary>
        /// The Skip setting is not checked here: any read/write property whose name is in the
        /// dictionary is loaded, and otherwise its declared default, if any, is applied.
        /// </summary>
        private static void LoadObjectDeep(object obj, Dictionary<string, string> values)
        {
            var type = obj.GetType();
            var properties =
                type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite);

            foreach (var property in properties)
            {
                var attr = Attribute.GetCustomAttribute(property, typeof(SaveableAttribute)) as SaveableAttribute;
                string serialized;
                if (values.TryGetValue(property.Name, out serialized))
                {
                    object value;
                    if (LoadObjectShallow(property.PropertyType, property.Name, serialized, out value))
                    {
                        property.SetValue(obj, value, null);
                    }
                }
                else if (attr != null && attr.HasDefaultValue)
                {
                    property.SetValue(obj, attr.DefaultValue, null);
                }
            }
        }

        public static readonly char[] KeyValuePairMarkers = new[] { '=', ';' };

        /// <summary>
        /// Scans for a double quote that starts a key, reads the key up to the next '=' or ';', and
        /// after '=' takes the value up to the next ;" sequence; characters between entries, such
        /// as '&amp;', are skipped. For example "A=1;"&amp;"B;" yields (A, 1) and then (B, null).
        /// </summary>
        internal static IEnumerable<ValueTuple<string, string>> GetKeyValuePairs(string settings)
        {
            for (int i = 0; i < settings.Length;)
            {
                if (settings[i] != '"')
                {
                    i++;
                    continue;
                }

                int formatterEnd = settings.IndexOfAny(KeyValuePairMarkers, i + 1);

                if (formatterEnd < 0)
                {
                    // A quote with no later '=' or ';' ends the scan, as does a value with no
                    // closing ;" sequence below.
                    yield break;
                }

                var key = settings.Substring(i + 1, formatterEnd - (i + 1));
                string value = null;

                if (settings[formatterEnd] == '=')
                {
                    var stringEnd = settings.IndexOf(";\"", formatterEnd + 1);
                    if (stringEnd < 0)
                    {
                        yield break;
                    }

                    value = settings.Substring(formatterEnd + 1, stringEnd - (formatterEnd + 1))
                        .Replace(TextParameterConcatenationPattern, string.Empty);
                    // Moves past the ';' and the quote that follows it.
                    i = stringEnd + 2;
                }
                else
                {
                    // Moves past the ';' and one more character, the closing quote of a key-only
                    // entry.
                    i = formatterEnd + 2;
                }

                yield return ValueTuple.Create(key, value);
            }
        }
    }
}
