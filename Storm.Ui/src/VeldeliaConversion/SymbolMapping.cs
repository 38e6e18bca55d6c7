/*
 * Holds one symbol mapping read from JSON and derives the symbol and field to use from it. Entries
 * whose ProductSymbol starts with #DG. or #CH., or that set UseMvSymbol to false, resolve to the
 * product values; all others resolve to the Mv values.
 */
using Newtonsoft.Json;

namespace Storm.Ui.VeldeliaConversion
{
    public class SymbolMapping
    {
        [JsonProperty(PropertyName = "uri")]
        public string Uri { get; set; }

        [JsonProperty(PropertyName = "profile")]
        public string Profile { get; set; }

        [JsonProperty(PropertyName = "productSymbol")]
        public string ProductSymbol { get; set; }

        [JsonProperty(PropertyName = "productProfile")]
        public string ProductProfile { get; set; }

        [JsonProperty(PropertyName = "symbolType")]
        public string SymbolTypeStr { get; set; }

        /// <summary>
        /// Defaults to true when the JSON omits the property; an explicit null is not false, so it
        /// also takes the Mv branch.
        /// </summary>
        [JsonProperty(PropertyName = "useMvSymbol")]
        public bool? UseMvSymbol { get; set; } = true;

        [JsonProperty(PropertyName = "mvSymbol")]
        public string MvSymbol { get; set; }

        [JsonProperty(PropertyName = "mvField")]
        public string MvField { get; set; }

        public string TranslatedSymbol => IsCurve || IsCdh || UseMvSymbol == false
                                            ? ProductSymbol
                                            : MvSymbol;

        /// <summary>
        /// Falls back to Profile when the chosen field is null.
        /// </summary>
        public string TranslatedMvField => IsCurve || IsCdh || UseMvSymbol == false
            ? ProductProfile ?? Profile
            : MvField ?? Profile;

        public bool IsCurve => ProductSymbol?.StartsWith("#DG.") ?? false;

        public bool IsCdh => ProductSymbol?.StartsWith("#CH.") ?? false;

        public SymbolType? SymbolType
        {
            get
            {
                if (string.IsNullOrEmpty(SymbolTypeStr))
                    return null;

                // The text is upper-cased before matching, so 'cts' works. Empty text gives null,
                // and any other unknown text throws ApplicationException on every read.
                return SymbolTypeStr.ToUpper() switch
                {
                    "CURVE" => VeldeliaConversion.SymbolType.ForwardCurve,
                    "CTS" => VeldeliaConversion.SymbolType.CurveSeries,
                    "BOTH" => VeldeliaConversion.SymbolType.Both,
                    "UNKNOWN" => VeldeliaConversion.SymbolType.Unknown,
                    _ => throw new System.ApplicationException($"Symbol Type {SymbolTypeStr} not recognized.")
                }; 
            }
        }
    }
}
