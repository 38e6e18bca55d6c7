/*
 * Describes one external page menu entry read from JSON with Newtonsoft.Json, and derives an
 * action name and a log-friendly text from it.
 */
using Newtonsoft.Json;

using System.Linq;

namespace Ellevo.Connectivity.IpcClient
{
    public class ExternalPageConfig
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Keeps "SPHERE" when the JSON has no parenttag property; an explicit null in the JSON
        /// sets null.
        /// </summary>
        [JsonProperty("parenttag")]
        public string ParentMenu { get; set; } = "SPHERE";

        [JsonProperty("imageuri")]
        public string ImageUri { get; set; }

        [JsonProperty("imagepatternuri")]
        public string ImageSizePatternUri { get; set; }

        public string ActionName
        {
            // Example: Name "News" gives "LaunchNewsPage"; a null Name gives "LaunchPage".
            get { return $"Launch{Name}Page"; }
        }

        public override string ToString()
        {
            // Id and ImageSizePatternUri are left out, and null values show as ''.
            var list = new[]
            {
                Name,
                Description,
                Uri,
                Path,
                ParentMenu,
                ImageUri
            }.Select(p => p == null ? string.Empty : p)
              .Select(s => $"\'{s}\'");

            return string.Join(" | ", list);
        }
    }
}
