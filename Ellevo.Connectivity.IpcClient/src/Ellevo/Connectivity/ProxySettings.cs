/*
 * Works out which WebProxy to use for a target URI and remembers the answer per URI. Proxy
 * overrides are loaded at most once and, when present, win over the system setting. Otherwise the
 * system default proxy decides whether the URI goes direct or through a proxy that uses the
 * process's default credentials. A null result means a direct connection, and that null is cached
 * too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Microsoft.Win32;

namespace Ellevo.Connectivity
{
    internal static class ProxySettings
    {

        public static WebProxy GetProxy(Uri uri, TraceLevel? traceLevel = null)
        {
            ProxyOverrides proxyOverrides;
            WebProxy proxy = null;
            // A null trace level becomes Verbose, so every message is written unless the caller
            // passes a lower level.
            TraceLevel? t = traceLevel ?? TraceLevel.Verbose;

            lock (__cachedProxies)
            {
                // TryGetValue also succeeds for a cached null, so a URI already found to be direct
                // returns null without being resolved again.
                if (__cachedProxies.TryGetValue(uri, out WebProxy p))
                    return p;

                // Called while holding the cache lock, so the one-time load and its flag are only
                // touched under that lock.
                proxyOverrides = GetProxyOverrides();
            }


            if (proxyOverrides != null)
            {
				if (t >= TraceLevel.Verbose)
					Trace.TraceInformation(string.Format("HTTP proxy is overridden, will use {0} as {1}, domain={2}, for: {3}",
						proxyOverrides.Uri, proxyOverrides.Username, proxyOverrides.Domain ?? "<null>", uri?.ToString() ?? "<null>"));

				proxy = new WebProxy(proxyOverrides.Uri);

                // With no username the default credentials are used; with a username but no domain
                // a two-part credential is built; otherwise the domain is included.
                if (string.IsNullOrEmpty(proxyOverrides.Username))
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                else if (string.IsNullOrEmpty(proxyOverrides.Domain))
                    proxy.Credentials = new NetworkCredential(proxyOverrides.Username, proxyOverrides.Password);
				else
					proxy.Credentials = new NetworkCredential(proxyOverrides.Username, proxyOverrides.Password, proxyOverrides.Domain);
            }
            else
            {
                IWebProxy defaultWebProxy = WebRequest.DefaultWebProxy;
                // A bypassed URI leaves proxy null, which the caller treats as a direct
                // connection.
                bool isBypassed = defaultWebProxy.IsBypassed(uri);
                if (isBypassed)
                {
					if (t >= TraceLevel.Verbose)
						Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>"));
                }
                else
                {
                    // A null proxy address from the default proxy is also treated as direct.
                    Uri proxyUri = defaultWebProxy.GetProxy(uri);
                    if (proxyUri != null)
                    {
						if (t >= TraceLevel.Verbose)
							Trace.TraceInformation(string.Format("HTTP connection will use the proxy {0} for: {1}", proxyUri, uri?.ToString() ?? "<null>"));
						proxy = new WebProxy(proxyUri.AbsoluteUri)
                        {
                            UseDefaultCredentials = true,
                            Credentials = CredentialCache.DefaultCredentials
                        };
                    }
                    else
                    {
                    	if (t >= TraceLevel.Verbose)
							Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>"));
					}
                }
            }

            // Resolution runs outside the lock, so two threads may resolve the same URI at once;
            // whichever stores last wins.
            lock (__cachedProxies)
                __cachedProxies[uri] = proxy;

            return proxy;
        }

		private static ProxyOverrides GetProxyOverrides()
        {
            // The separate flag is needed because Load may return null, and a null result must not
            // cause a reload on every call.
            if (!__proxyOverridesLoaded)
            {
                __proxyOverrides = ProxyOverrides.Load();
                __proxyOverridesLoaded = true;
            }
            return __proxyOverrides;
        }

        static readonly Dictionary<Uri, WebProxy> __cachedProxies = new Dictionary<Uri, WebProxy>();
        static bool __proxyOverridesLoaded;
        static ProxyOverrides __proxyOverrides;
    }
}
