/*
 * Decides which WebProxy, if any, an HTTP connection to a given URI should use, and caches the
 * answer per URI. A saved ProxyOverrides is read from disk on the first lookup that misses the
 * cache and then wins over the system default proxy. Without one, WebRequest.DefaultWebProxy is
 * asked whether the URI is bypassed or which proxy it uses. A null result means a direct
 * connection and is cached like any other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

#pragma warning disable 1591

namespace Ellevo.Connectivity
{
    internal static class ProxySettings
    {
        /// <summary>
        /// Maps each URI to its resolved proxy; a stored null means a direct connection, so that
        /// answer is not resolved again.
        /// </summary>
        private static readonly Dictionary<Uri, WebProxy> __cachedProxies = new Dictionary<Uri, WebProxy>();
        /// <summary>
        /// Separate flag because Load may return null; without it a missing file would be looked up
        /// again on every cache miss.
        /// </summary>
        private static bool __proxyOverridesLoaded;
        private static ProxyOverrides __proxyOverrides;

        public static WebProxy GetProxy(Uri uri, TraceLevel? traceLevel = null)
        {
            ProxyOverrides proxyOverrides = null;
            WebProxy webProxy = null;
            // The lock covers the cache lookup and the one-time override load; the proxy is built
            // outside it, so two threads may resolve the same URI and the later write at the end
            // wins.
            lock (__cachedProxies)
            {
                if (__cachedProxies.TryGetValue(uri, out webProxy))
                {
                    return webProxy;
                }
                proxyOverrides = GetProxyOverrides();
            }
            // Defaults to Verbose, which is above Info, so messages are traced unless the caller
            // passes Warning, Error or Off.
            TraceLevel level = traceLevel ?? TraceLevel.Verbose;
            if (proxyOverrides != null)
            {
                if (level >= TraceLevel.Info)
                {
                    Trace.TraceInformation("HTTP proxy is overridden, will use {0} as {1}, domain={2}, for: {3}", proxyOverrides.Uri,
                        proxyOverrides.Username, proxyOverrides.Domain ?? "<null>", uri?.ToString() ?? "<null>");
                }
                webProxy = new WebProxy(proxyOverrides.Uri);
                if (string.IsNullOrEmpty(proxyOverrides.Username))
                {
                    webProxy.Credentials = CredentialCache.DefaultCredentials;
                }
                else if (string.IsNullOrEmpty(proxyOverrides.Domain))
                {
                    webProxy.Credentials = new NetworkCredential(proxyOverrides.Username, proxyOverrides.Password);
                }
                else
                {
                    webProxy.Credentials = new NetworkCredential(proxyOverrides.Username, proxyOverrides.Password, proxyOverrides.Domain);
                }
            }
            else
            {
                var proxy = WebRequest.DefaultWebProxy;
                // A bypassed URI leaves webProxy null, which callers take as a direct connection.
                bool bypassed = proxy.IsBypassed(uri);
                if (bypassed)
                {
                    if (level >= TraceLevel.Info)
                    {
                        Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>"));
                    }
                }
                else
                {
                    // Only a non-null proxy URI produces a WebProxy; otherwise the connection
                    // stays direct, as in the bypass case.
                    var proxyUri = proxy.GetProxy(uri);
                    if (proxyUri != null)
                    {
                        if (level >= TraceLevel.Info)
                        {
                            Trace.TraceInformation("HTTP connection will use the proxy {0} for: {1}", proxyUri,
                                uri?.ToString() ?? "<null>");
                        }
                        // Uses the current user's default credentials for the system proxy, unlike
                        // the override branch, which can use stored ones.
                        webProxy = new WebProxy(proxyUri.AbsoluteUri)
                        {
                            UseDefaultCredentials = true,
                            Credentials = CredentialCache.DefaultCredentials
                        };
                    }
                    else
                    {
                        if (level >= TraceLevel.Info)
                        {
                            Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>"));
                        }
                    }
                }
            }
            lock (__cachedProxies)
            {
                // Stores the result under the URI even when it is null.
                __cachedProxies[uri] = webProxy;
            }
            return webProxy;
        }

        /// <summary>
        /// Called only inside the lock on __cachedProxies, which keeps the load-once flag and its
        /// value consistent.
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
}
