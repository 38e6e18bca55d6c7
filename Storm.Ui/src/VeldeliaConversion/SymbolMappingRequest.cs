/*
 * One item of the JSON request body for a symbol mapping. The constructor leaves Workbook unset,
 * and the mapping service fills it in before sending.
 */
using Newtonsoft.Json;

namespace Storm.Ui.VeldeliaConversion
{
    public class SymbolMappingRequest
    {
        [JsonProperty(PropertyName = "uri")]
        public string Uri { get; set; }

        [JsonProperty(PropertyName = "profile")]
        public string Profile { get; set; }

        [JsonProperty(PropertyName = "workbook")]
        public string Workbook { get; set; }

        public SymbolMappingRequest(string uri, string profile)
        {
            Uri = uri;
            Profile = profile;
        }
    }
}
