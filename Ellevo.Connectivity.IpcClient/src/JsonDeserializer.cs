/*
 * Turns JSON table messages into TableStorage objects. Each message has a "columns" array that
 * declares names and type names, a "data" array of positional rows, and an optional "metadata"
 * object. Column declarations become ColumnDesc objects, whose KnownType decides which JSON token
 * type is accepted and how a value is added to the table. The metadata object is always kept as a
 * read-only map. When asked, its scalar fields also become extra columns, and their fixed values
 * are appended after each row's data values, so the table's column order is data columns first,
 * then metadata columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Collections;
using QuadeRex.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Ellevo.Connectivity.IpcClient
{
    internal class JsonDeserializer
    {
        /// <summary>
        /// Links a declared type name to the CLR type the table column gets, the single JSON token
        /// type a value must have, and the delegate that adds one value to the table under a column
        /// name.
        /// </summary>
        private sealed class KnownType
        {
            public readonly string Name;
            public readonly Type DataType;
            public readonly JTokenType JsonType;
            public readonly Action<JToken, TableStorage, string> Deserializer;

            public KnownType(string name, Type dataType, JTokenType jsonType,
                             Action<JToken, TableStorage, string> deserializer)
            {
                Name = name;
                DataType = dataType;
                JsonType = jsonType;
                Deserializer = deserializer;
            }
        }

        /// <summary>
        /// Describes one output column. A non-null OverrideValue marks a column built from a
        /// metadata field, and that column gets the same value on every row.
        /// </summary>
        private sealed class ColumnDesc
        {
            public readonly string Name;
            public readonly KnownType Type;
            public readonly int? Precision;
            public readonly int? Key;
            public readonly bool? IsIndex;
            public readonly JToken OverrideValue;

            public ColumnDesc(string name, KnownType type, int? precision, int? key, bool? isIndex, JToken overrideValue = null)
            {
                Name = name;
                Type = type;
                Precision = precision;
                Key = key;
                IsIndex = isIndex;
                OverrideValue = overrideValue;
            }

            public bool IsValid => Type != null;

            public bool IsMetadataField => OverrideValue != null;

            public void DeserializeMetadataField(TableStorage table)
            {
                // Only metadata columns carry an OverrideValue, so calling this on a data column
                // throws instead of adding a null.
                DeserializeDataField(OverrideValue ?? throw new InvalidOperationException("Attempting to deserialize a data column as metadata field."), table);
            }

            public void DeserializeDataField(JToken value, TableStorage table)
            {
                ExceptionHelpers.ThrowIfNull(value, "value");

                // JSON has no NaN literal, so a float column also accepts the string
                // JsonConvert.NaN and stores double.NaN. The same string in any other column type
                // falls through to the type check and is rejected.
                if (value.Type == JTokenType.String &&
                    (string) value == JsonConvert.NaN &&
                    Type.JsonType == JTokenType.Float)
                {
                    table.Add(Name, (double?) double.NaN);
                }
                else if (value.Type != JTokenType.Null && value.Type != Type.JsonType)
                {
                    ExceptionHelpers.ThrowSerializationException(string.Format("Mismatch between the declared type and the actual type: expected {0} but got {1}",
                                                                               Type.JsonType, value.Type));
                }
                else
                {
                    Type.Deserializer(value, table, Name);
                }
            }

            public ColumnInfo ToColumnInfo()
            {
                // A missing "isIndex" becomes false.
                return new ColumnInfo(Name, Type.DataType, Precision, Key, IsIndex.GetValueOrDefault(), IsMetadataField);
            }

            public static ColumnDesc FromColumnToken(JToken column)
            {
                var nameToken = column["name"];
                var typeToken = column["type"];
                var precisionToken = column["decimals"];
                var keyToken = column["key"];
                var indexToken = column["isIndex"];

                // The optional "decimals", "key" and "isIndex" entries may be absent, but when
                // present they must be an integer, an integer and a boolean, in that order.
                if (nameToken == null || nameToken.Type != JTokenType.String)
                {
                    ExceptionHelpers.ThrowSerializationException("Column name in JSON metadata is missing or invalid.");
                }

                if (precisionToken != null && precisionToken.Type != JTokenType.Integer)
                {
                    ExceptionHelpers.ThrowSerializationException("Invalid column decimal precision.");

                }

                if (keyToken != null && keyToken.Type != JTokenType.Integer)
                {
                    ExceptionHelpers.ThrowSerializationException("Invalid column key index.");
                }

                if (indexToken != null && indexToken.Type != JTokenType.Boolean)
                {
                    ExceptionHelpers.ThrowSerializationException(string.Format("Invalid column: {0} - expected type is boolean but got {1}", indexToken, indexToken.Type));
                }

                KnownType columnType;

                // Type names are matched without regard to case, so "Float" finds the "float"
                // entry. An unrecognised type name returns null rather than throwing. The caller
                // keeps that null in its place so later row elements still line up, and the column
                // is left out of the table.
                return (typeToken != null && typeToken.Type == JTokenType.String && __knownTypesByName.TryGetValue(typeToken.Value<string>(), out columnType)) ?
                    new ColumnDesc(nameToken.Value<string>(), columnType, (int?) precisionToken, (int?) keyToken, (bool?) indexToken) : 
                    null;
            }

            public static ColumnDesc FromMetadataField(KeyValuePair<string, JToken> field)
            {
                var value = field.Value;

                if (value == null)
                {
                    return null;
                }

                KnownType columnType;

                // Arrays, objects and nulls have no entry in the token-type map, so such metadata
                // fields are never expanded into columns, although ParseMetadata may still keep
                // them in the metadata map.
                return (value.Type != JTokenType.Null &&
                    __knownTypesByTokenType.TryGetValue(value.Type, out columnType)) ?
                    new ColumnDesc(field.Key, columnType, null, null, false, value) : 
                    null;
            }
        }

        /// <summary>
        /// Each read of KnownTypes yields new instances, so this map and the token-type map hold
        /// separate KnownType objects that carry the same data.
        /// </summary>
        private static readonly Dictionary<string, KnownType> __knownTypesByName
            = KnownTypes.ToDictionary(type => type.Name, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<JTokenType, KnownType> __knownTypesByTokenType
            = GetTokenTypeMap(KnownTypes);

        private static IEnumerable<KnownType> KnownTypes
        {
            get
            {
                yield return new KnownType("integer", typeof(int?), JTokenType.Integer, Deserialize<int?>);
                yield return new KnownType("float", typeof(double?), JTokenType.Float, Deserialize<double?>);
                yield return new KnownType("string", typeof(string), JTokenType.String, Deserialize<string>);
                yield return new KnownType("boolean", typeof(bool?), JTokenType.Boolean, Deserialize<bool?>);
                // "date" and "datetime" share JTokenType.Date. Only the name lookup can tell them
                // apart.
                yield return new KnownType("date", typeof(Date?), JTokenType.Date, DeserializeDate);
                yield return new KnownType("datetime", typeof(DateTime?), JTokenType.Date, Deserialize<DateTime?>);
            }
        }

        private static Dictionary<JTokenType, KnownType> GetTokenTypeMap(
            IEnumerable<KnownType> knownTypes)
        {
            var map = new Dictionary<JTokenType, KnownType>();

            foreach (var type in knownTypes)
            {
                // Later entries overwrite earlier ones. Date tokens therefore map to "datetime",
                // and a date value in metadata becomes a DateTime? column, never a Date? column.
                map[type.JsonType] = type;
            }

            return map;
        }

        /// <summary>
        /// Both inputs are optional and are read lazily. Null entries and entries with no type are
        /// skipped, so unknown declared columns never reach the table schema.
        /// </summary>
        private static IEnumerable<ColumnDesc> ConcatValidColumns(IEnumerable<ColumnDesc> first, IEnumerable<ColumnDesc> second)
        {
            if (first != null)
            {
                foreach (var column in first)
                {
                    if (column?.IsValid == true)
                    {
                        yield return column;
                    }
                }
            }

            if (second != null)
            {
                foreach (var column in second)
                {
                    if (column?.IsValid == true)
                    {
                        yield return column;
                    }
                }
            }
        }

        /// <summary>
        /// This is an iterator, so the null and array checks only run when enumeration starts. Each
        /// step parses one more table.
        /// </summary>
        public static IEnumerable<TableStorage> DeserializeArray(JToken json, bool expandMetadataFieldsToColumns)
        {
            ExceptionHelpers.ThrowIfNull(json, "json");

            var tableArray = json as JArray;

            if (tableArray != null)
            {
                foreach (var table in tableArray)
                {
                    yield return Deserialize(table, expandMetadataFieldsToColumns);
                }
            }
            else
            {
                ExceptionHelpers.ThrowSerializationException("Table: Table array expected in JSON message.");
            }
        }

        public static TableStorage Deserialize(JToken json, bool expandMetadataFieldsToColumns)
        {
            ExceptionHelpers.ThrowIfNull(json, "json");

            var columns = json["columns"] as JArray;

            if (columns == null)
            {
                ExceptionHelpers.ThrowSerializationException("Table: Could not find metadata element in JSON message.");
                return null;
            }

            var dataColumns = new List<ColumnDesc>(columns.Count);

            foreach (var column in columns)
            {
                dataColumns.Add(ColumnDesc.FromColumnToken(column));
            }

            var data = json["data"] as JArray;

            // A message with no columns may leave out "data", and it then yields a table with zero
            // rows. If "data" is present anyway, every row must be an empty array.
            if (dataColumns.Count > 0)
            {
                if (data == null)
                {
                    throw new Exception("Table: Could not find data element in JSON message.");
                }
            }

            ReadOnlyMap<string, object> metadata = null;
            List<ColumnDesc> metadataFieldsExpandedAsColumns = null;

            if (json["metadata"] is JObject metadataToken)
            {
                metadata = ParseMetadata(metadataToken);

                if (expandMetadataFieldsToColumns)
                {
                    // The set of existing names is built only when a metadata field first
                    // qualifies as a column. Metadata fields whose names clash with a data column
                    // are dropped, so the data column wins.
                    metadataFieldsExpandedAsColumns = TryGetMetadataColumns(
                        metadataToken,
                        () => new HashSet<string>(dataColumns.Where(column => column != null).Select(column => column.Name)));
                }
            }

            var expandedColumns = ConcatValidColumns(dataColumns, metadataFieldsExpandedAsColumns);

            var dataColumnInfos = expandedColumns.Select(colDesc => colDesc.ToColumnInfo());

            // The row count is 0 when "data" is absent.
            TableStorage table = new TableStorage(dataColumnInfos, metadata, data?.Count ?? 0);

            // Returns null, not an empty list, when no field qualifies. ConcatValidColumns and
            // TryAddMetadataFields both treat null as "no metadata columns".
            List<ColumnDesc> TryGetMetadataColumns(ICollection<KeyValuePair<string, JToken>> metadata, Func<ISet<string>> columnNamesGetter)
            {
                List<ColumnDesc> pluginColumns = null;
                ISet<string> existingColumnNames = null;

                foreach (var metaField in metadata)
                {
                    var metadataColumn = ColumnDesc.FromMetadataField(metaField);

                    if (metadataColumn != null)
                    {
                        if ((existingColumnNames ?? (existingColumnNames = columnNamesGetter()))
                            .Contains(metadataColumn.Name))
                        {
                            continue;
                        }
                        if (pluginColumns == null)
                        {
                            pluginColumns = new List<ColumnDesc>(metadata.Count);
                        }

                        pluginColumns.Add(metadataColumn);
                    }
                }

                return pluginColumns;
            }

            bool TryAddMetadataFields(
                IEnumerable<ColumnDesc> metadataFields,
                TableStorage tableStorage)
            {
                // The returned flag is not used by the row loop.
                if (metadataFields == null)
                {
                    return false;
                }

                foreach (var metadataField in metadataFields)
                {
                    metadataField.DeserializeMetadataField(tableStorage);
                }

                return true;
            }

            int rowIndex = 0;
            foreach (JToken row in data ?? Enumerable.Empty<JToken>())
            {
                // The element count is checked against all declared columns, including those with
                // unknown types. For example, three declared columns, one of them with an unknown
                // type, need three-element rows. The unknown column's element is skipped by the
                // null-conditional call, and the table gets two data columns.
                if (!(row is JArray rowArray))
                {
                    ExceptionHelpers.ThrowSerializationException(string.Format("Table: Invalid data row at index {0}.", rowIndex));
                }
                else if (dataColumns.Count != rowArray.Count)
                {
                    ExceptionHelpers.ThrowSerializationException(string.Format("Table: Mismatch found between the number of column headers and number of elements in row {0}.", rowIndex));
                }
                else
                {
                    var fields = rowArray.Count;

                    for (int field = 0; field < fields; field++)
                    {
                        dataColumns[field]?.DeserializeDataField(rowArray[field], table);
                    }

                    // Metadata values are added after the row's data values, in the same order as
                    // the metadata columns appended to the schema.
                    TryAddMetadataFields(metadataFieldsExpandedAsColumns, table);
                }

                rowIndex += 1;
            }

            return table;
        }

        /// <summary>
        /// Value&lt;T&gt; converts the token. For the nullable types in KnownTypes, a null token
        /// adds a null value.
        /// </summary>
        private static void Deserialize<T>(JToken value, TableStorage table, string name)
        {
            table.Add(name, value.Value<T>());
        }

        /// <summary>
        /// The token is read as DateTime? and then wrapped in Date, so a null token stays null.
        /// </summary>
        private static void DeserializeDate(JToken value, TableStorage table, string name)
        {
            var date = value.Value<DateTime?>();
            table.Add(
                name,
                date == null ? (Date?)null : new Date(date.Value));
        }

        /// <summary>
        /// Null tokens, and values whose ToObject result is null, are left out of the map. The keys
        /// of the remaining entries are kept unchanged.
        /// </summary>
        private static ReadOnlyMap<string, object> ParseMetadata(IEnumerable<KeyValuePair<string, JToken>> metadata)
        {
            return metadata == null
                       ? null
                       : new ReadOnlyMap<string, object>(metadata
                                                             .Where(property => property.Value.Type != JTokenType.Null)
                                                             .Select(property => new
                                                                                 {
                                                                                     property,
                                                                                     value = property.Value.ToObject<object>()
                                                                                 })
                                                             .Where(a => a.value != null)
                                                             .Select(a => new KeyValuePair<string, object>(a.property.Key, a.value)));
        }
    }
}
