/*
 * Immutable description of one requested history field: its name plus an optional precision and
 * aggregation method. Precision is serialized by display name and the method by enum member name.
 */
using System.Text.Json.Serialization;
using Ellevo.Data;
using Storm.Layout.Spec.Json;

namespace Storm.Layout.Spec
{
    public class HistoryField
    {
        public HistoryField(string name, SymbolPrecision? precision = null, FieldAggregationMethod? aggregationMethod = null)
        {
            Name = name;
            Precision = precision;
            AggregationMethod = aggregationMethod;
        }

        public string Name { get; }

        [JsonConverter(typeof(JsonStringEnumConverter<FieldAggregationMethod>))]
        public FieldAggregationMethod? AggregationMethod { get; }

        [JsonConverter(typeof(PrecisionConverter))]
        public SymbolPrecision? Precision { get; }
    }
}
