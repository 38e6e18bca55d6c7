using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace BraveTia.Snippets
{
    // Gets, loads and saves the proxy server settings.
    //
    // The settings are: the proxy server address, and the username and
    // password at that server.

    internal static class ProxySettings
    {
        /// <summary>
        /// Maps each requested URI to its chosen proxy. A null value records a direct connection,
        /// and TryGetValue still finds it, so that URI is not resolved again. The dictionary is
        /// also the lock that guards the two override fields below.
        /// </summary>
        private static readonly Dictionary<Uri, WebProxy> __cachedProxies
            = new Dictionary<Uri, WebProxy>();

        /// <summary>
        /// Set after the first load attempt, so a missing or unreadable file, which leaves the
        /// override null, is not read again.
        /// </summary>
        private static bool __proxyOverridesLoaded;
        private static ProxyOverrides __proxyOverrides;

        public static WebProxy GetProxy(Uri uri, TraceLevel? traceLevel = null)
        {
            ProxyOverrides proxyOverride;
            WebProxy proxy;

            lock (__cachedProxies)
            {
                if (__cachedProxies.TryGetValue(uri, out proxy))
                    return proxy;
                // Called inside the lock because GetProxyOverrides does no locking of its own.
                proxyOverride = GetProxyOverrides();
            }

            // TraceLevel orders Off < Error < Warning < Info < Verbose, so the checks below only
            // trace when the level is Verbose, which is also the default.
            var verbosityLevel = traceLevel ?? TraceLevel.Verbose;

            if (proxyOverride != null)
            {
                if (verbosityLevel >= TraceLevel.Verbose)
                {
                    Trace.TraceInformation(string.Format("HTTP proxy is overriden, will use {0} as {1}, domain={2}, for: {3}", // LOCALIZABLE
                        proxyOverride.Uri,
                        proxyOverride.Username, proxyOverride.Domain ?? "<null>",
                        (uri?.ToString()) ?? "<null>"));
                }
                proxy = new WebProxy(proxyOverride.Uri);
                if (string.IsNullOrEmpty(proxyOverride.Username))
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                else if (string.IsNullOrEmpty(proxyOverride.Domain))
                {
                    proxy.Credentials = new NetworkCredential(
                        proxyOverride.Username, proxyOverride.Password);
                }
                else
                {
                    proxy.Credentials = new NetworkCredential(
                        proxyOverride.Username, proxyOverride.Password, proxyOverride.Domain);
                }
            }
            else
            {
                var defaultProxy = WebRequest.DefaultWebProxy;
                // For a bypassed URI, proxy stays null and null is cached, which means a direct
                // connection.
                if (defaultProxy.IsBypassed(uri))
                {
                    if (verbosityLevel >= TraceLevel.Verbose)
                    {
                        Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>")); // LOCALIZABLE
                    }
                }
                else
                {
                    var actualProxy = defaultProxy.GetProxy(uri);
                    if (actualProxy != null)
                    {
                        if (verbosityLevel >= TraceLevel.Verbose)
                        {
                            Trace.TraceInformation(
                                string.Format("HTTP connection will use the proxy {0} for: {1}", // LOCALIZABLE
                                    actualProxy, uri?.ToString() ?? "<null>"));
                        }
                        // Rebuilds a WebProxy from the resolved address, so the cached object
                        // sends the logged-on user's credentials.
                        proxy = new WebProxy(actualProxy.AbsoluteUri)
                        {
                            UseDefaultCredentials = true,
                            Credentials = CredentialCache.DefaultCredentials
                        };
                    }
                    else if (verbosityLevel >= TraceLevel.Verbose)
                    {
                        Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>")); // LOCALIZABLE
                    }
                }
            }

            // Two threads may resolve the same URI at once, and the later write replaces the
            // earlier one.
            lock (__cachedProxies)
            {
                __cachedProxies[uri] = proxy;
            }

            return proxy;
        }

        /// <summary>
        /// Must be called while holding the __cachedProxies lock.
        /// </summary>
        private static ProxyOverrides GetProxyOverrides()
        {
            if (!__proxyOverridesLoaded)
            {
                __proxyOverrides = ProxyOverrides.Load();
                __proxyOverridesLoaded = true;
            }
            return __proxyOverrides;
        }
    }

    internal class ProxyOverrides
    {
        public readonly string Address;

        private readonly string _username;
        public readonly string Password;

        public string Username => _username.IndexOf('\\') is int loc && loc >= 0 ? _username.Substring(loc + 1) : _username;

        public string Domain => _username.IndexOf('\\') is int loc && loc >= 0 ? _username.Substring(0, loc) : null;

        public Uri Uri => Address.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) || Address.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase) ? new Uri(Address) : new Uri("http://" + Address);

        public ProxyOverrides(string address, string username, string password)
        {
            if (address == null || username == null || password == null)
                throw new ArgumentNullException();
            new Uri("http://" + address); // throws if the address is not valid.
            Address = address;
            _username = username;
            Password = password;
        }

        public static void Save(ProxyOverrides proxy)
        {
            try
            {
                if (proxy != null)
                {
                    using (var stream = File.Create(FileName))
                    {
                        var document = new XElement("Proxy",
                            new XElement("Server", proxy.Address),
                            new XElement("Username", proxy._username),
                            new XElement("Password", proxy.Password));
                        document.Save(stream);
                    }
                }
                else if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when the file is missing, the root is not named Proxy, any of the three
        /// elements is absent, or reading, parsing or the constructor throws.
        /// </summary>
        public static ProxyOverrides Load()
        {
            if (!File.Exists(FileName))
                return null;
            try
            {
                using (var stream = File.OpenRead(FileName))
                {
                    var document = XElement.Load(stream);
                    if (document.Name != "Proxy")
                        return null;
                    var server = document.Element("Server");
                    if (server == null || server.Value == null)
                        return null;
                    var username = document.Element("Username");
                    if (username == null || username.Value == null)
                        return null;
                    var password = document.Element("Password");
                    if (password == null || password.Value == null)
                        return null;
                    return new ProxyOverrides(
                        server.Value, username.Value, password.Value);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each read also creates the BraveTia folder if needed. If that fails it is ignored, and
        /// the File.Create in Save then throws into its own catch.
        /// </summary>
        private static string FileName
        {
            get
            {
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
                return Path.Combine(path, "ProxyOverride.xml");
            }
        }
    }
}
