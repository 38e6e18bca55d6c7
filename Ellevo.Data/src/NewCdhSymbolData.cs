/*
 * Carries the fields for a new symbol as an init-only object serialized with System.Text.Json
 * under camel-case keys, with the symbol type written as its enum name. String properties default
 * to null, so any key missing from the JSON leaves that property null despite its non-nullable
 * type.
 */
using System.Text.Json.Serialization;

namespace Ellevo.Data;

public sealed class NewCdhSymbolData
{
    [JsonPropertyName("folderId")]
    public string FolderId { get; init; } = null!;

    [JsonPropertyName("category")]
    public string Category { get; init; } = null!;

    [JsonPropertyName("code")]
    public string Code { get; init; } = null!;

    [JsonPropertyName("symbolType")]
    [JsonConverter(typeof(JsonStringEnumConverter<CdhSymbolType>))]
    public CdhSymbolType SymbolType { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = null!;

    [JsonPropertyName("description")]
    public string Description { get; init; } = null!;

    [JsonPropertyName("defaultField")]
    public string DefaultField { get; init; } = null!;

    [JsonPropertyName("field")]
    public string Field { get; init; } = null!;

    [JsonPropertyName("frequency")]
    public string Frequency { get; init; } = null!;
}
