using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Storm.Ui
{
    /// <summary>
    /// A release of the add-in that the server offers: its version and the installers for a user and for an admin install.
    /// </summary>
    public sealed class ProductReleaseInfo
    {
        [JsonProperty("version"), JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }

        [JsonProperty("msiUri")]
        public Uri MsiUri { get; set; }

        [JsonProperty("adminMsiUri")]
        public Uri AdminMsiUri { get; set; }

        public override string ToString() => Version?.ToString() ?? string.Empty;
    }
}
