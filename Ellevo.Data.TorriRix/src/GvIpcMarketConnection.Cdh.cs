using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;

namespace Ellevo.Data.TorriRix
{
    // The curve data hub requests (Cdh.*) of the query service and the JSON they send and answer.
    partial class GvIpcMarketConnection
    {
        private static string BuildCreateSymbolRequest(NewCdhSymbolData data) => JsonSerializer.Serialize(data);

        /// <summary>
        /// Cdh.CreateSymbol with the new symbol as its JSON body; the answer tells whether it was created and, if not, why.
        /// </summary>
        private async Task<CdhCreateSymbolResult> CreateCdhSymbolAsync(string request)
        {
            var json = await AvalancheQueries.CreateCdhSymbol(_avalancheConnection, request).Select().ToSynchronizedResult().ToTask().ConfigureAwait(false);
            return JsonSerializer.Deserialize<CdhCreateSymbolResult>(json);
        }

        private static (IEnumerable<CdhSymbolCategory>, WithSynchronizationStatus) ParseSymbolCategories(string json)
        {
            try
            {
                return (JsonSerializer.Deserialize<CdhSymbolCategory[]>(json), WithSynchronizationStatusHelpers.Stable);
            }
            catch (JsonException)
            {
                return (null, WithSynchronizationStatusHelpers.Error);
            }
        }

        /// <summary>
        /// The properties of a symbol's information object, one per JSON property: text as text, numbers as numbers.
        /// </summary>
        private static IEnumerable<SymbolProperty> ParseSymbolProperties(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
                return Enumerable.Empty<SymbolProperty>();
            return element.EnumerateObject().Select(property => new SymbolProperty(property.Name, property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Number => property.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => property.Value.GetRawText(),
            })).ToList();
        }

        private sealed class CdhCreateSymbolResult
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("message")] public string Message { get; set; }
            [JsonPropertyName("details")] public string Details { get; set; }
            [JsonPropertyName("dialogInstructions")] public string DialogInstructions { get; set; }
            [JsonPropertyName("failureReason")] public string FailureReason { get; set; }

            public string MessageWithDetails => string.IsNullOrEmpty(Details) ? Message : Message + " " + Details;
        }
    }
}
