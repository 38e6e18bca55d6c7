/*
 * Describes a symbol category: its name, its symbol type, the fields it offers, which field is the
 * default, and its frequency. The object is read-only after construction. It maps to JSON keys,
 * with Name written as category and the symbol type written as its enum name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ellevo.Data;

public class CdhSymbolCategory
{
    public CdhSymbolCategory(string name, CdhSymbolType symbolType, IEnumerable<string> fields, string defaultField, string frequency)
    {
        Name         = name;
        SymbolType   = symbolType;
        Fields       = fields;
        DefaultField = defaultField;
        Frequency    = frequency;
    }

    [JsonPropertyName("category")]
    public string Name { get; }

    [JsonPropertyName("symbolType")]
    [JsonConverter(typeof(JsonStringEnumConverter<CdhSymbolType>))]
    public CdhSymbolType SymbolType { get; }

    [JsonPropertyName("fields")]
    public IEnumerable<string> Fields { get; }

    [JsonPropertyName("defaultField")]
    public string DefaultField { get; }

    [JsonPropertyName("frequency")]
    public string Frequency { get; }
}
