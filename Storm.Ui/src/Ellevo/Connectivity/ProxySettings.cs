/*
 * Decides which proxy, if any, an HTTP request to a given URI should use, and caches that decision
 * per URI for the life of the process. A saved override from ProxyOverrides wins when present;
 * otherwise the system default proxy is consulted. The override file is read at most once, under
 * the cache lock, and its result, including null, is kept in static fields. A null WebProxy result
 * means connect directly, and it is cached like any other answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace Ellevo.Connectivity
{
	/// <summary>
	/// HTTP proxy (static) settings.
	/// </summary>
	internal static class ProxySettings
	{
		/// <summary>
		/// Set after the first load attempt, so a missing file is not checked again on later calls.
		/// </summary>
		private static bool __proxyOverridesLoaded;
		private static ProxyOverrides __proxyOverrides;

		private static readonly Dictionary<Uri, WebProxy> __cachedProxies = new Dictionary<Uri, WebProxy>();

		/// <summary>
		/// Returns null for a direct connection. Messages are traced only when the level is
		/// Verbose, which is also the default; passing Info or lower silences them.
		/// </summary>
		public static WebProxy GetProxy(Uri uri, TraceLevel? traceLevel = null)
		{
			ProxyOverrides proxyOverrides = null;
			WebProxy proxy = null;

			var cachedProxies = __cachedProxies;
			lock (cachedProxies)
			{
				if (__cachedProxies.TryGetValue(uri, out proxy))
				{
					return proxy;
				}
				// Loaded inside the lock, so concurrent first calls read the file once.
				proxyOverrides = GetProxyOverrides();
			}

			var level = traceLevel ?? TraceLevel.Verbose;
			if (proxyOverrides != null)
			{
				if (level >= TraceLevel.Verbose)
				{
					Trace.TraceInformation(
						$"HTTP proxy is overridden, will use {proxyOverrides.Uri} as {proxyOverrides.Username}, domain={proxyOverrides.Domain ?? "<null>"}, for: {uri?.ToString() ?? "<null>"}");
				}
				proxy = new WebProxy(proxyOverrides.Uri);
				if (string.IsNullOrEmpty(proxyOverrides.Username))
				{
					proxy.Credentials = CredentialCache.DefaultCredentials;
				}
				else if (string.IsNullOrEmpty(proxyOverrides.Domain))
				{
					proxy.Credentials = new NetworkCredential(proxyOverrides.Username, proxyOverrides.Password);
				}
				else
				{
					proxy.Credentials = new NetworkCredential(
						proxyOverrides.Username,
						proxyOverrides.Password,
						proxyOverrides.Domain);
				}
			}
			else
			{
				// use system settings
				var systemProxy = WebRequest.DefaultWebProxy;
				// A bypassed URI leaves proxy null, so the null is cached and returned.
				if (systemProxy.IsBypassed(uri))
				{   // no proxy required at all
					if (level >= TraceLevel.Verbose)
					{
						Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>"));
					}
				}
				else
				{
					var proxyUri = systemProxy.GetProxy(uri);
					if (proxyUri != null)
					{   // we have to use proxy in order to access the uri
						if (level >= TraceLevel.Verbose)
						{
							Trace.TraceInformation($"HTTP connection will use the proxy {proxyUri} for: {uri?.ToString() ?? "<null>"}");
						}
						proxy = new WebProxy(proxyUri.AbsoluteUri)
						{
							UseDefaultCredentials = true,
							// mode with credentials
							// https://docs.microsoft.com/en-us/dotnet/api/system.net.credentialcache.defaultcredentials
							Credentials = CredentialCache.DefaultCredentials
						};
					}
					else
					{   // no proxy required at all
						if (level >= TraceLevel.Verbose)
						{
							Trace.TraceInformation("HTTP connection will be direct for: " + (uri?.ToString() ?? "<null>"));
						}
					}
				}
			}

			// The lookup and the store take the lock separately, so two callers that both miss the
			// cache for one URI can each build a proxy, and the later store replaces the earlier
			// one.
			cachedProxies = __cachedProxies;
			lock (cachedProxies)
			{
				__cachedProxies[uri] = proxy;
			}

			return proxy;
		}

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
