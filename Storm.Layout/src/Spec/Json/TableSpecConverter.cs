/*
 * Reads and writes any TableSpecBase subtype as plain JSON. On read it chooses the concrete type
 * from a leading TableType property.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Storm.Layout.Spec.Json;

namespace Storm.Layout.Spec.Json
{
    public class TableSpecConverter : JsonConverter<TableSpecBase>
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(TableSpecBase).IsAssignableFrom(typeToConvert);
        }

        public override TableSpecBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Utf8JsonReader is a struct, so this copy peeks at the first property while the
            // caller's reader stays at the object start for full deserialization.
            var readerEx = reader;

            if (readerEx.TokenType != JsonTokenType.StartObject)
                throw new JsonException("Object start expected.");

            // TableType must be the first property: {"TableType":"History",...} reads as "history"
            // and becomes a HistorySpec.
            if (!readerEx.Read() || readerEx.TokenType != JsonTokenType.PropertyName || readerEx.GetString() != "TableType")
                throw new JsonException("Missing table type.");

            string value;

            {
                if (!readerEx.Read())
                    throw new JsonException("Missing table type.");

                value = readerEx.GetString()?.ToLower();

                if (string.IsNullOrEmpty(value))
                    throw new JsonException("Missing table type.");
            }

            // The options are cloned without this converter because CanConvert also accepts
            // HistorySpec. Keeping it would send deserialization straight back into this method.
            var newOptions = new JsonSerializerOptions(options);
            var converter  = newOptions.Converters.FirstOrDefault(c => c is TableSpecConverter);
            newOptions.Converters.Remove(converter);

            switch (value)
            {
                case "history": return JsonSerializer.Deserialize<HistorySpec>(ref reader, newOptions);
                default: throw new JsonException("Unknown table type - " + value);
            }
        }

        public override void Write(Utf8JsonWriter writer, TableSpecBase value, JsonSerializerOptions options)
        {
            var newOptions = new JsonSerializerOptions(options);
            var converter  = newOptions.Converters.FirstOrDefault(c => c is TableSpecConverter);
            newOptions.Converters.Remove(converter);

            // Serializing by runtime type writes the subtype's own properties; this converter is
            // removed for the same reason as in Read.
            JsonSerializer.Serialize(writer, value, value.GetType(), newOptions);
        }
    }
}
