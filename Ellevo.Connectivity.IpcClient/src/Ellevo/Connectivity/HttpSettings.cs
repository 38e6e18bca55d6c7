/*
 * Keeps a per-user HTTP user agent in a small XML file and caches the effective value in a static
 * field guarded by a lock. GetUserAgent loads the file once, falling back to the system user agent
 * read from urlmon when the file is missing or unreadable. Save writes or deletes the file and
 * then clears the cache, so the next GetUserAgent call reloads it. The EnsureDecoratedAddress
 * overloads give server addresses an http or https scheme.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Connectivity {
	internal class HttpSettings {
		private static HttpSettings __settings;
		private static readonly string __httpPrefix = Uri.UriSchemeHttp + Uri.SchemeDelimiter;
		private static readonly string __httpsPrefix = Uri.UriSchemeHttps + Uri.SchemeDelimiter;
		private const string SettingsTag = "Settings";
		private const string UserAgentTag = "UserAgent";
		private const string SettingsFileName = "HttpSettings.xml";

		public static readonly string DefaultUserAgent = GetDefaultUserAgent();

		public string UserAgent {
			get;
		}

		public HttpSettings(string userAgent) {
			// A blank or whitespace-only agent is stored as null. A file whose UserAgent element
			// is empty therefore makes GetUserAgent return null, not the default.
			if(string.IsNullOrEmpty(userAgent?.Trim())) {
				userAgent = null;
			}
			UserAgent = userAgent;
		}

		public static void Save(HttpSettings settings) {
			try {
				var fileName = GetFileName();
				// A null settings argument removes the file, so later loads fall back to the
				// default agent.
				if(settings != null) {
					using(var stream = File.Create(fileName)) {
						var xDoc = new XElement(
							SettingsTag,
							new XElement(UserAgentTag, settings.UserAgent)
						);
						xDoc.Save(stream);
					}
				} else if(File.Exists(fileName)) {
					File.Delete(fileName);
				}
			} catch {
			}
			// The cache is cleared even when writing failed, because the catch above swallows file
			// errors.
			lock(__lock) {
				__settings = null;
			}
		}

		public static HttpSettings Load() {
			var fileName = GetFileName();
			// A missing file, a wrong root element or any read or parse error all yield null,
			// which GetUserAgent treats the same way.
			if(!File.Exists(fileName)) {
				return null;
			}
			try {
				using(var stream = File.OpenRead(fileName)) {
					var xDoc = XElement.Load(stream);
					if(xDoc.Name != SettingsTag) {
						return null;
					}
					var xUserAgent = xDoc.Element(UserAgentTag);
					var userAgent = xUserAgent?.Value;
					return new HttpSettings(userAgent);
				}
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Gets the User Agent to use for communicating with the servers.
		/// </summary>
		///<returns>A <c>String</c> containing the User Agent; <c>null</c> if it couldn't be determined</returns>
		public static string GetUserAgent() {
			// The lock makes the check, load and assignment one step, so concurrent callers share
			// a single cached instance.
			lock(__lock) {
				if(__settings == null) {
					__settings = Load();
					if(__settings == null) {
						__settings = new HttpSettings(DefaultUserAgent);
					}
				}
				return __settings.UserAgent;
			}
		}

		public static StringBuilder EnsureDecoratedAddress(StringBuilder stringBuilder, string serverAddress, bool defaultToHttps = true) {
			if(serverAddress.StartsWith(__httpPrefix, StringComparison.OrdinalIgnoreCase) || serverAddress.StartsWith(__httpsPrefix, StringComparison.OrdinalIgnoreCase)) {
				stringBuilder.Append(serverAddress);
			} else {
				stringBuilder.Append(defaultToHttps ? __httpsPrefix : __httpPrefix);
				var index = serverAddress.IndexOf(Uri.SchemeDelimiter);
				if(index >= 0) {
					index += Uri.SchemeDelimiter.Length;
					stringBuilder.Append(serverAddress, index, serverAddress.Length - index);
				} else {
					stringBuilder.Append(serverAddress);
				}
			}
			return stringBuilder;
		}

		public static string EnsureDecoratedAddress(string serverAddress, bool defaultToHttps = true) {
			if(serverAddress.StartsWith(__httpPrefix, StringComparison.OrdinalIgnoreCase) || serverAddress.StartsWith(__httpsPrefix, StringComparison.OrdinalIgnoreCase)) {
				return serverAddress;
			}
			// Same rules as the StringBuilder overload, but returns a new string.
			var index = serverAddress.IndexOf(Uri.SchemeDelimiter);
			if(index >= 0) {
				var undecoratedAddress = serverAddress.Substring(index + Uri.SchemeDelimiter.Length);
				serverAddress = undecoratedAddress;
			}
			return (defaultToHttps ? __httpsPrefix : __httpPrefix) + serverAddress;
		}

		private static string GetFileName()
			=> MvEnvironment.GetUserFilePath(SettingsFileName, true);

		/// <summary>
		/// Gets the default User Agent, as defined by URLMon
		/// </summary>
		/// <returns>A <c>String</c> containing the User Agent; <c>null</c> if it couldn't be determined</returns>
		/// <remarks>Use URLMon to determine the User Agent since it can throw BadImageFormatException</remarks>
		private static string GetDefaultUserAgent()
		{
			try {
				var length = 2048;
				var builder = new StringBuilder(length);
				// The buffer starts at 2048 characters and length is passed by reference. A zero
				// return is taken as success; any other result or exception gives null.
				if(UserAgentNative.ObtainUserAgentString(8, builder, ref length) == 0) {
					var userAgent = builder.ToString();
					return userAgent;
				}
			} catch {
			}
			return null;
		}

		/// <summary>
		/// Guards __settings in GetUserAgent and Save.
		/// </summary>
		private static readonly object __lock = new object();

		private static class UserAgentNative {

			[DllImport("urlmon.dll", EntryPoint="ObtainUserAgentString", ExactSpelling=true, CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
			public static extern int ObtainUserAgentString(int dwOption, StringBuilder userAgent, ref int length);

			[DllImport("urlmon.dll", EntryPoint="UrlMkGetSessionOption", ExactSpelling=true, CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
			public static extern int UrlMkGetSessionOption(int dwOption, StringBuilder pBuffer, int dwBufferLength, ref int pdwBufferLength, int dwReserved);
		}
	}
}
