/*
 * Reads AppConfig.xml once and exposes the results as static properties: IPC and chat server
 * connection points, Avalanche addresses and connection limit, session-watcher and news-page
 * addresses, and the internal-browser flag. Defaults are set first and replaced only by entries
 * that are present and not blank. If the file does not load or reading throws, the server and chat
 * settings fall back to empty and Avalanche to its default, while string values already read are
 * kept. LoadServerParameterSet reads the same file again to yield key/value parameters, and
 * TraceContents logs what was loaded.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Access to application settings that can be configured in AppConfig.xml
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// A relative file name passed to AppDataXmlFileLookup, which decides where it is resolved.
        /// </summary>
        private const string __appConfigFileName = "AppConfig.xml";

        /// <summary>
        /// Runs once, before the first use of any member. SessionWatcher, NewsPageProvider and
        /// UseInternalBrowser get defaults before the try, so they hold a value even when loading
        /// fails. GvIpc, Chat and Avalanche are assigned either in the success branch or after it.
        /// </summary>
        static AppConfig()
        {
            SessionWatcher = "http://sessionwatcher.prod.example";
            NewsPageProvider = ServerSet.DefaultNewsPageProvider;
            UseInternalBrowser = true;

            try
            {
                var appData = AppDataXmlFileLookup.LoadFromFile(__appConfigFileName);
                // A file that loads without throwing but is not marked as loaded takes the same
                // fallback path as an exception.
                if (appData.SuccessfullyLoaded)
                {
                    GvIpc = LoadServerSettings(appData);
                    Avalanche = LoadAvalancheSettings(appData);
                    Chat = LoadChatSettings(appData);

                    // Each address is trimmed. A missing or whitespace-only entry keeps the value
                    // passed as fallback.
                    SessionWatcher = ParseServiceAddress(appData["/SessionWatcher/DefaultAddress"], SessionWatcher);
                    NewsPageProvider = ParseServiceAddress(appData["/NewsPageProvider/DefaultAddress"], ServerSet.DefaultNewsPageProvider);

                    var useInternalBrowserStr = appData["Authentication/UseInternalBrowser"];
                    // Missing or empty means true. Otherwise the text goes to bool.Parse, so
                    // "false" gives false and an unparsable value throws. That exception is caught
                    // below and resets GvIpc, Chat and Avalanche to their fallbacks.
                    UseInternalBrowser = string.IsNullOrEmpty(useInternalBrowserStr) || bool.Parse(useInternalBrowserStr);

                    // Returning here skips the fallback assignments below, which would otherwise
                    // overwrite the loaded settings.
                    return;
                }
            }
            catch (Exception ex)
            {
                TraceExt.TraceError(nameof(AppConfig), "Error loading app data from AppConfig.xml: " + ex.Message);
            }

            // Reached on a failed load or an exception, and it replaces settings already assigned
            // in the try block before the failure.
            GvIpc = ServerSettings.Empty;
            Chat = ServerSettings.Empty;
            Avalanche = AvalancheSettings.Default;
        }


        /// <summary>
        /// Yields the Key and Value attributes of each Parameter element under ServerParameterSet.
        /// As an iterator it reads nothing until enumeration starts, and it reloads the file on
        /// each enumeration. A load exception is logged and ends the sequence empty, as does a file
        /// that is not loaded or has no such elements.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> LoadServerParameterSet()
        {
            AppDataXmlFileLookup appData;
            // Only the load is wrapped, because C# forbids yield return inside a try block that
            // has a catch clause.
            try
            {
                appData = AppDataXmlFileLookup.LoadFromFile(__appConfigFileName);
            }
            catch (Exception ex)
            {
                TraceExt.TraceError(nameof(AppConfig), "Error loading app data from AppConfig.xml: " + ex.Message);
                yield break;
            }

            if (appData?.SuccessfullyLoaded == true && appData.TryGetChildElements("ServerParameterSet", "Parameter", out IEnumerable<XElement> parameters))
            {
                foreach (var par in parameters)
                {
                    var key = par.TryGetAttribute("Key", true).Value;
                    var val = par.TryGetAttribute("Value", true).Value;

                    yield return new KeyValuePair<string, string>(key, val);
                }
            }
        }

        /// <summary>
        /// The bootstrap address falls back to the resolved default address, not the built-in
        /// bootstrap address, so setting only DefaultAddress moves both. The connection limit must
        /// parse as a positive integer: "8" gives 8, while "0", "-3", "abc" or a missing entry all
        /// give AvalancheSettings.Default.ConnectionLimit.
        /// </summary>
        private static AvalancheSettings LoadAvalancheSettings(AppDataXmlFileLookup appData)
        {
            var def = ParseServiceAddress(appData["/Avalanche/DefaultAddress"], AvalancheSettings.Default.DefaultAddress);
            var baddr = ParseServiceAddress(appData["/Avalanche/BootstrapAddress"], def);

            var conlimit_str = appData["/Avalanche/ConnectionLimit"];
            int conlimit;

            if (conlimit_str != null && int.TryParse(conlimit_str, out conlimit))
            {
                if (conlimit <= 0)
                    conlimit = AvalancheSettings.Default.ConnectionLimit;
            }
            else
                conlimit = AvalancheSettings.Default.ConnectionLimit;

            return new AvalancheSettings(def, baddr, conlimit);
        }

        /// <summary>
        /// Avalanche is the only setting with a private setter, so it is the only one that can
        /// change after startup. The values given here are stored as they are, without the parsing
        /// applied at load.
        /// </summary>
        public static void SetAvalancheSettings(string defaultAddress, string bootstrapAddress, int connectionLimit)
        {
            Avalanche = new AvalancheSettings(defaultAddress, bootstrapAddress, connectionLimit);
        }

        /// <summary>
        /// Returns the trimmed text, or the fallback when addr is null, empty or whitespace. For
        /// example, "  abc " gives "abc" and "   " gives the fallback.
        /// </summary>
        private static string ParseServiceAddress(string addr, string fallback)
        {
            if (addr != null)
            {
                var addr_trim = addr.Trim();

                if (!string.IsNullOrEmpty(addr_trim))
                    return addr_trim;
            }

            return fallback;
        }

        /// <summary>
        /// Collects the non-empty text of each "string" child under node. If there is at least one,
        /// they become a single connection point wrapped in a ConnectionPointSet; if not,
        /// ServerSettings.Make receives null.
        /// </summary>
        private static ServerSettings LoadServerSettings(AppDataXmlFileLookup appData, string node)
        {
            // Returns null rather than an empty list when nothing usable is found. The
            // null-conditional Count check below treats that as no servers.
            List<string> ParseAddresses(IEnumerable<XElement> elements)
            {
                List<string> result = null;

                foreach (var str in elements ?? EmptyEnumerable<XElement>.Instance)
                    if (!string.IsNullOrEmpty(str.Value))
                    {
                        if (result == null)
                            result = new List<string>();

                        result.Add(str.Value);
                    }

                return result;
            }

            // A node that is not found gives null, which ParseAddresses treats as an empty
            // sequence.
            var connectionPoints = appData.TryGetChildElements(node, "string", out IEnumerable<XElement> servers) == true ? servers : null;
            var serverStrings = ParseAddresses(connectionPoints);

            ConnectionPointSet cps = null;

            if (serverStrings?.Count > 0)
            {
                var cp = ConnectionPoint.FromServerStrings(serverStrings);
                cps = new ConnectionPointSet(cp, null);
            }

            return ServerSettings.Make(cps);
        }

        private static ServerSettings LoadServerSettings(AppDataXmlFileLookup appData)
        {
            return LoadServerSettings(appData, "/Server/ServerStrings");
        }
        
        private static ServerSettings LoadChatSettings(AppDataXmlFileLookup appData)
        {
            return LoadServerSettings(appData, "/Chat/ServerStrings");
        }

        /// <summary>
        /// Logs a one-line message when Avalanche equals the default instance and GvIpc equals the
        /// empty instance, by whatever equality those types define. Otherwise it logs a
        /// tab-indented dump of the Avalanche values and, if a server set exists, each of its
        /// connection points.
        /// </summary>
        public static void TraceContents()
        {
            if (Avalanche == AvalancheSettings.Default && GvIpc == ServerSettings.Empty)
            {
                TraceExt.TraceInfo(nameof(AppConfig), "Using default settings.");
            }
            else
            {
                var sb = new StringBuilder();

                sb.Append(nameof(AppConfig)).AppendLine(":")
                    .Append("\t").Append(nameof(Avalanche)).AppendLine(":")
                    .Append("\t\t").Append(nameof(Avalanche.DefaultAddress)).Append(" = ").AppendLine(Avalanche.DefaultAddress)
                    .Append("\t\t").Append(nameof(Avalanche.BootstrapAddress)).Append(" = ").AppendLine(Avalanche.BootstrapAddress)
                    .Append("\t\t").Append(nameof(Avalanche.ConnectionLimit)).Append(" = ").AppendLine(Avalanche.ConnectionLimit.ToString());

                if (GvIpc.ConnectionPointSet != null)
                {
                    sb.Append("\t").Append("Server").AppendLine(":")
                        .Append("\t\t").AppendLine("ConnectionPoints:");
                    {
                        foreach (var cp in GvIpc.ConnectionPointSet.ConnectionPoints)
                        {
                            sb.Append("\t\t\t").AppendLine(PointToString(cp));
                        }
                    }

                }

                TraceExt.TraceInfo(nameof(AppConfig), sb.ToString());
            }
        }

        /// <summary>
        /// Formats one connection point for the trace. Binary points show server and port, but the
        /// port is left out when it equals 6487 for plain points or 443 for SSL points. HTTP points
        /// show their URI, and anything else, including null, is labelled unknown.
        /// </summary>
        private static string PointToString(ConnectionPoint cp)
        {
            switch (cp)
            {
                case ConnectionPoint.BinaryConnectionPoint bcp:

                    if (bcp.Port != 6487)
                        return $"bin: {bcp.Server}/{bcp.Port}";
                    else
                        return $"bin: {bcp.Server}";

                case ConnectionPoint.SslBinaryConnectionPoint bcp:

                    if (bcp.Port != 443)
                        return $"sbin: {bcp.Server}/{bcp.Port}";
                    else
                        return $"sbin: {bcp.Server}";

                case ConnectionPoint.HttpConnectionPoint hcp:
                    return $"{hcp.Uri}";

                default:
                    return "unknown " + (cp?.ToString() ?? "<null>");
            }
        }

        private static string Combine(string s1, XName s2)
        {
            return s1 + "/" + s2.LocalName;
        }

        public static AvalancheSettings Avalanche { get; private set; }
        
        /// <summary>
        /// Get-only, so it can be assigned only in the static constructor; the same holds for Chat,
        /// SessionWatcher, NewsPageProvider and UseInternalBrowser.
        /// </summary>
        public static ServerSettings GvIpc { get; }
        
        public static ServerSettings Chat { get; }
     
        public static string SessionWatcher { get; }
       
        public static string NewsPageProvider { get; }

        // the user's public parameters (such as the sign-on authority) come from the query service's bootstrap address
        public static string PublicParamsUrl => Avalanche?.BootstrapAddress;

        public static bool UseInternalBrowser { get; }
    }
}
