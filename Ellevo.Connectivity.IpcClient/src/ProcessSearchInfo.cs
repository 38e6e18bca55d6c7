/*
 * Reads the assistant tool's settings from JSON: an install URI and a list of process name and
 * module name pairs, which TryParseJson checks before the settings are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ellevo.Connectivity.IpcClient
{
    public class ProcessSearchInfo
    {
        [JsonPropertyName("processName")]
        public string ProcessName { get; init; }

        [JsonPropertyName("moduleName")]
        public string ModuleName { get; init; }

    }
    public class AssistantToolInfo
    {
        [JsonPropertyName("clickOnceUri")]
        public Uri ClickOnceUri { get; init; }

        [JsonPropertyName("processIds")]
        public IEnumerable<ProcessSearchInfo> ProcessIds { get; init; }

       
        public static bool TryParseJson(string rawJson, out AssistantToolInfo result)
        {
            try
            {
                result = JsonSerializer.Deserialize<AssistantToolInfo>(rawJson);
                // Success needs an absolute https URI and at least one process entry. When only
                // this check fails, result still holds the parsed object; malformed or null JSON
                // ends in the catch and yields null.
                return result?.ClickOnceUri != null
                    && result.ClickOnceUri.IsAbsoluteUri
                    && result.ClickOnceUri.Scheme == Uri.UriSchemeHttps
                    && result.ProcessIds?.Any() == true;
            }
            catch
            {
                result = null;
                return false;
            }
        }
    }
}
