/*
 * Keeps an HTTP user agent string that is stored in a per-user XML file and cached in a static
 * field under a lock. GetUserAgent loads the file on first use and falls back to DefaultUserAgent,
 * which is read once from urlmon when the type is initialized. Save writes the file, or deletes it
 * when given null, and then clears the cache so the next GetUserAgent reads the file again. The
 * two EnsureDecoratedAddress overloads give a server address an http or https scheme.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using QuadeRex;

using ObjMv = QuadeRex;

#pragma warning disable 1591

namespace Ellevo.Connectivity
{
    internal class HttpSettings
    {
        private static HttpSettings __settings;
        private static readonly string __httpPrefix = Uri.UriSchemeHttp + Uri.SchemeDelimiter;
        private static readonly string __httpsPrefix = Uri.UriSchemeHttps + Uri.SchemeDelimiter;
        /// <summary>
        /// May be null when the native call fails or returns nonzero.
        /// </summary>
        public static readonly string DefaultUserAgent = GetDefaultUserAgent();

        public HttpSettings(string userAgent)
        {
            // Empty or whitespace-only input is stored as null; any other value is kept untrimmed.
            if (string.IsNullOrEmpty(userAgent?.Trim()))
            {
                userAgent = null;
            }
            UserAgent = userAgent;
        }

        public string UserAgent { get; }

        /// <summary>
        /// Write and delete failures are swallowed, but the cache is cleared in every case.
        /// </summary>
        public static void Save(HttpSettings settings)
        {
            try
            {
                string fileName = GetFileName();
                if (settings != null)
                {
                    using (var stream = File.Create(fileName))
                    {
                        // A null UserAgent gives an empty element, which reads back as an empty
                        // string and so becomes null again.
                        var element = new XElement(SettingsTag, new XElement(UserAgentTag, settings.UserAgent));
                        element.Save(stream);
                    }
                }
                else if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            {
            }
            lock (__lock)
            {
                __settings = null;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, the root is not Settings, or reading fails. A
        /// missing or empty UserAgent element still yields an object whose UserAgent is null, so
        /// GetUserAgent then returns null instead of the default.
        /// </summary>
        public static HttpSettings Load()
        {
            string fileName = GetFileName();
            if (!File.Exists(fileName))
            {
                return null;
            }
            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    var element = XElement.Load(stream);
                    if (element.Name != SettingsTag)
                    {
                        return null;
                    }
                    XElement server = element.Element(UserAgentTag);
                    return new HttpSettings(server?.Value);
                }
            }
            catch
            {
                return null;
            }
        }

        public static string GetUserAgent()
        {
            lock (__lock)
            {
                // The cache is rebuilt only after Save clears it or on first call, so later file
                // edits made elsewhere are not seen.
                if (__settings == null)
                {
                    __settings = Load();
                    if (__settings == null)
                    {
                        __settings = new HttpSettings(DefaultUserAgent);
                    }
                }
                return __settings.UserAgent;
            }
        }

        public static StringBuilder EnsureDecoratedAddress(StringBuilder stringBuilder, string serverAddress, bool defaultToHttps = true)
        {
            if (serverAddress.StartsWith(__httpPrefix, StringComparison.OrdinalIgnoreCase) || serverAddress.StartsWith(__httpsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                stringBuilder.Append(serverAddress);
                return stringBuilder;
            }
            stringBuilder.Append(defaultToHttps ? __httpsPrefix : __httpPrefix);
            int i = serverAddress.IndexOf(Uri.SchemeDelimiter);
            if (i >= 0)
            {
                i += Uri.SchemeDelimiter.Length;
                stringBuilder.Append(serverAddress, i, serverAddress.Length - i);
            }
            else
            {
                stringBuilder.Append(serverAddress);
            }
            return stringBuilder;
        }

        /// <summary>
        /// Same rules as the builder overload, returned as a new string.
        /// </summary>
        public static string EnsureDecoratedAddress(string serverAddress, bool defaultToHttps = true)
        {
            if (serverAddress.StartsWith(__httpPrefix, StringComparison.OrdinalIgnoreCase) || serverAddress.StartsWith(__httpsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return serverAddress;
            }
            int i = serverAddress.IndexOf(Uri.SchemeDelimiter);
            if (i >= 0)
            {
                string tem = serverAddress.Substring(i + Uri.SchemeDelimiter.Length);
                serverAddress = tem;
            }
            return (defaultToHttps ? __httpsPrefix : __httpPrefix) + serverAddress;
        }

        private static string GetFileName()
        {
            return MvEnvironment.GetUserFilePath(SettingsFileName, true);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static string GetDefaultUserAgent()
        {
            try
            {
                // bufferSize is passed by reference, so the native call can change it. The text is
                // used only when the call returns 0; otherwise, or on an exception, the result is
                // null.
                int bufferSize = 2048;
                var buffer = new StringBuilder(bufferSize);
                int result = UserAgentNative.ObtainUserAgentString(8, buffer, ref bufferSize);
                if (result == 0)
                {
                    return buffer.ToString();
                }
            }
            catch
            {
            }
            return null;
        }

        private static class UserAgentNative
        {
            [DllImport("urlmon.dll", ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern int ObtainUserAgentString(int dwOption, StringBuilder userAgent, ref int length);

            [DllImport("urlmon.dll", ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern int UrlMkGetSessionOption(int dwOption, StringBuilder pBuffer, int dwBufferLength, ref int pdwBufferLength, int dwReserved);
        }

        /// <summary>
        /// Guards __settings so that Save's reset and GetUserAgent's lazy load do not interleave.
        /// </summary>
        private static readonly object __lock = new object();
        private const string SettingsTag = "Settings";
        private const string UserAgentTag = "UserAgent";
        private const string SettingsFileName = "HttpSettings.xml";
    }
}
