/*
 * Maps user agent ids to display names and back through one shared dictionary, where the empty id
 * means all client applications.
 */
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    public static class BootstrapUserAgent
    {
        public static Dictionary<string, string> PredefinedUserAgents = new Dictionary<string, string>
            {
                { "", "All Client Applications" },
                { "TorriRix", "Desktop"},
                { "ExcelTools", "Excel Tools"},
                { "CurveBuilder", "Curve Builder" },
                { "Custom", "Custom..." }
            };

        /// <summary>
        /// Unknown ids pass through unchanged: "TorriRix" gives "Desktop", while "Foo" gives "Foo".
        /// </summary>
        public static string GetUserAgentName(string userAgentId)
        {
            if (!PredefinedUserAgents.ContainsKey(userAgentId))
                return userAgentId;

            return PredefinedUserAgents[userAgentId];
        }

        /// <summary>
        /// Does a reverse lookup by scanning values, so "Desktop" gives "TorriRix" and an unlisted
        /// name is returned as is.
        /// </summary>
        public static string GetUserAgentId(string userAgentName)
        {
            if (!PredefinedUserAgents.ContainsValue(userAgentName))
                return userAgentName;

            return PredefinedUserAgents.Where(x => x.Value == userAgentName).Select(x => x.Key).First();
        }

        public static bool IsCustom(string userAgentId)
        {
            // This is a substring test, so any id containing "Custom" counts.
            return userAgentId.Contains("Custom");
        }

    }
}
