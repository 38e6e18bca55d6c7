/*
 * Provides the user agent string for HTTP requests and lets it be saved to or loaded from an XML
 * file in the user's application data folder. GetUserAgent caches the result in a shared field
 * under a lock: it uses the saved file if one loads, and otherwise the agent read once from
 * urlmon. Save writes or deletes the file and then clears that cache, so the next GetUserAgent
 * call reads the file again. EnsureDecoratedAddress is a separate helper that adds a scheme to a
 * server address.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace BraveTia.Snippets
{
    // Gets, loads and saves the HTTP settings used by the
    // application: currently, only the user agent.

    internal class HttpSettings
    {
        /// <summary>
        /// Set once when the type initializes; it is null if the native call fails or throws.
        /// </summary>
        public static readonly string DefaultUserAgent = GetDefaultUserAgent();

        /// <summary>
        /// Cached settings, guarded by __lock; null means not yet loaded or cleared by Save.
        /// </summary>
        private static HttpSettings __settings;
        private static readonly object __lock = new object();

        public readonly string UserAgent;

        public HttpSettings(string userAgent)
        {
            // Empty or whitespace-only input such as "  " becomes null, so UserAgent is either
            // null or has visible text.
            if (userAgent != null && userAgent.Trim() == string.Empty)
                userAgent = null;
            UserAgent = userAgent;
        }

        public static void Save(HttpSettings settings)
        {
            try
            {
                var path = FileName;
                if (settings != null)
                {
                    using (var stream = File.Create(path))
                    {
                        // A null UserAgent writes an empty element, which reads back as "" and
                        // becomes null in the constructor.
                        var document = new XElement("Settings",
                            new XElement("UserAgent", settings.UserAgent));
                        document.Save(stream);
                    }
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
            // The cache is cleared even when writing failed, so the next read reflects what is
            // actually on disk.
            lock (__lock)
            {
                __settings = null;
            }
        }

        /// <summary>
        /// Returns null if the file is missing, unreadable, malformed or has another root name. A
        /// missing UserAgent element gives settings with a null agent.
        /// </summary>
        public static HttpSettings Load()
        {
            var path = FileName;
            if (!File.Exists(path)) return null;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var document = XElement.Load(stream);
                    if (document.Name != "Settings")
                        return null;
                    return new HttpSettings(
                        document.Element("UserAgent")?.Value);
                }
            }
            catch
            {
                return null;
            }
        }

        private static string FileName
        {
            get
            {
                // Creating the folder here is a side effect of every access. A failure is ignored
                // and surfaces as a failed file operation, which both callers catch.
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BraveTia");
                try
                {
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                }
                catch
                {
                }
                return Path.Combine(path, "HttpSettings.xml");
            }
        }

        private static string GetDefaultUserAgent()
        {
            try
            {
                // Used as both buffer capacity in and length out. A return of 0 signals success.
                var length = 2048;
                var stringBuilder = new StringBuilder(length);
                if (UserAgentNative.ObtainUserAgentString(8, stringBuilder, ref length) == 0)
                    return stringBuilder.ToString();
            }
            catch
            {
            }
            return null;
        }

        public static StringBuilder EnsureDecoratedAddress(
            StringBuilder stringBuilder,
            string serverAddress,
            bool defaultToHttps = true)
        {
            if (serverAddress.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) ||
                serverAddress.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
            {
                stringBuilder.Append(serverAddress);
            }
            else
            {
                stringBuilder.Append(defaultToHttps ? "https://" : "http://");
                stringBuilder.Append(serverAddress);                
            }
            return stringBuilder;
        }

        public static string GetUserAgent()
        {
            lock (__lock)
            {
                if (__settings == null)
                {
                    __settings = Load();
                    // The default is used only when no file loads. A file that loads with an empty
                    // agent yields null instead.
                    if (__settings == null)
                        __settings = new HttpSettings(DefaultUserAgent);
                }
                return __settings.UserAgent;
            }
        }

        internal static class UserAgentNative
        {
            [DllImport("urlmon.dll", EntryPoint = "ObtainUserAgentString", ExactSpelling = true,
                CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern int ObtainUserAgentString(
                int dwOption,
                StringBuilder userAgent,
                ref int length);

            [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
            public static extern int UrlMkGetSessionOption(
                int dwOption,
                StringBuilder pBuffer,
                int dwBufferLength,
                ref int pdwBufferLength,
                int dwReserved);
        }
    }
}
