/*
 * Serializes SymbolPrecision as its display name and parses it back through a lookup built once
 * from all enum values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadeRex.Reflection;
using Ellevo.Data;
using Storm.Layout.Spec.Json;

namespace Storm.Layout.Spec.Json
{
    public class PrecisionConverter : JsonConverter<SymbolPrecision>
    {
        /// <summary>
        /// ToDictionary throws if two precisions share a display name, so display names must stay
        /// unique.
        /// </summary>
        private static readonly Dictionary<string, SymbolPrecision> __displayNames = ((SymbolPrecision[])Enum
            .GetValues(typeof(SymbolPrecision)))
            .ToDictionary(p => p.ToDisplayName(), p => p);

        public override SymbolPrecision Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A null string, or a name not found in the lookup, raises JsonException with the
            // offending text.
            string str = reader.GetString() ?? throw new JsonException("Missing precision.");
            if (__displayNames.TryGetValue(str, out var precision))
                return precision;

            throw new JsonException("Invalid precision - " + str);
        }

        public override void Write(Utf8JsonWriter writer, SymbolPrecision value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToDisplayName());
        }
    }
}
