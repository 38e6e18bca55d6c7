using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Connectivity
{
	/// <summary>
	/// HTTP (static) settings.
	/// </summary>
	internal class HttpSettings
	{
		private static HttpSettings __settings;

		private static readonly string __httpPrefix = Uri.UriSchemeHttp + Uri.SchemeDelimiter;
		private static readonly string __httpsPrefix = Uri.UriSchemeHttps + Uri.SchemeDelimiter;

		private const string SettingsTag = "Settings";
		private const string UserAgentTag = "UserAgent";
		private const string SettingsFileName = "HttpSettings.xml";

		private const int OUA_USER_AGENT = 8;
		private const int NO_ERROR = 0;

		/// <summary>
		/// Gets the user agent.
		/// </summary>
		public string UserAgent { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpSettings"/> class.
		/// </summary>
		/// <param name="userAgent">The user agent.</param>
		public HttpSettings(string userAgent)
		{
			if (string.IsNullOrEmpty(userAgent?.Trim()))
			{
				userAgent = null;
			}

			UserAgent = userAgent;
		}

		/// <summary>
		/// Saves the settings.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public static void Save(HttpSettings settings)
		{
			try
			{
				var fileName = GetFileName();
				if (settings != null)
				{
					using (var file = File.Create(fileName))
					{
						var userAgent = new XElement(UserAgentTag, settings.UserAgent);
						var element = new XElement(SettingsTag, userAgent);
						element.Save(file);
					}
				}
				else
				{
					if (File.Exists(fileName))
					{
						File.Delete(fileName);
					}
				}
			}
			catch
			{
				// should be silent and not broke current operation
			}
			lock (__lock)
			{
				__settings = null;
			}
		}

		/// <summary>
		/// Loads the settings.
		/// </summary>
		public static HttpSettings Load()
		{
			var fileName = GetFileName();
			if (!File.Exists(fileName))
			{
				return null;
			}

			try
			{
				using (var file = File.OpenRead(fileName))
				{
					var element = XElement.Load(file);
					if (element.Name != SettingsTag)
					{
						// invalid settings file
						return null;
					}

					var userAgent = element.Element(UserAgentTag);
					return new HttpSettings(userAgent?.Value);
				}
			}
			catch
			{
				// corrupted settings
				return null;
			}
		}

		/// <summary>
		/// Gets the user agent string to use for connections.
		/// </summary>
		public static string GetUserAgent()
		{
			lock (__lock)
			{
				if (__settings == null)
				{
					__settings = Load() ?? new HttpSettings(DefaultUserAgent);
				}
				return __settings.UserAgent;
			}
		}

		/// <summary>
		/// Ensures that the specified address URI is decorated (contains the scheme).
		/// </summary>
		/// <param name="stringBuilder">The string builder to use for temporary buffering.</param>
		/// <param name="serverAddress">The server address to be decorated if not already.</param>
		/// <param name="defaultToHttps">If set to <c>true</c> HTTPS has precedence <c>HTTP</c>.</param>
		public static StringBuilder EnsureDecoratedAddress(StringBuilder stringBuilder, string serverAddress, bool defaultToHttps = true)
		{
			if (serverAddress.StartsWith(__httpPrefix, StringComparison.OrdinalIgnoreCase) ||
				serverAddress.StartsWith(__httpsPrefix, StringComparison.OrdinalIgnoreCase))
			{
				stringBuilder.Append(serverAddress);
			}
			else
			{
				stringBuilder.Append(defaultToHttps ? __httpsPrefix : __httpPrefix);
				var schemeDelimiterIndex = serverAddress.IndexOf(Uri.SchemeDelimiter);
				if (schemeDelimiterIndex >= 0)
				{
					schemeDelimiterIndex += Uri.SchemeDelimiter.Length;
					stringBuilder.Append(serverAddress, schemeDelimiterIndex, serverAddress.Length - schemeDelimiterIndex);
				}
				else
				{
					stringBuilder.Append(serverAddress);
				}
			}
			return stringBuilder;
		}

		/// <summary>
		/// Ensures that the specified address URI is decorated (contains the scheme).
		/// </summary>
		/// <param name="serverAddress">The server address to be decorated if not already.</param>
		/// <param name="defaultToHttps">If set to <c>true</c> HTTPS has precedence over <c>HTTP</c>.</param>
		public static string EnsureDecoratedAddress(string serverAddress, bool defaultToHttps = true)
		{
			if (serverAddress.StartsWith(__httpPrefix, StringComparison.OrdinalIgnoreCase) ||
				serverAddress.StartsWith(__httpsPrefix, StringComparison.OrdinalIgnoreCase))
			{
				return serverAddress;
			}
			var schemeDelimiterIndex = serverAddress.IndexOf(Uri.SchemeDelimiter);
			if (schemeDelimiterIndex >= 0)
			{
				serverAddress = serverAddress.Substring(schemeDelimiterIndex + Uri.SchemeDelimiter.Length);
			}
			return (defaultToHttps ? __httpsPrefix : __httpPrefix) + serverAddress;
		}

		private static string GetFileName()
		{
			return MvEnvironment.GetUserFilePath(SettingsFileName, true);
		}

		/// <summary>
		/// The default user agent string to use for connections.
		/// </summary>
		public static readonly string DefaultUserAgent = GetDefaultUserAgent();

		private static string GetDefaultUserAgent()
		{
			try
			{
				var userAgent = new StringBuilder(2048);
				int nSize = userAgent.Capacity;

				if (UserAgentNative.ObtainUserAgentString(OUA_USER_AGENT, userAgent, ref nSize) == NO_ERROR)
				{
					return userAgent.ToString();
				}
			}
			catch
			{
			}
			return null;
		}

		private static readonly object __lock = new object();

		private static class UserAgentNative
		{
			/// <summary>
			/// Get the DLL's user agent
			/// http://msdn.microsoft.com/workshop/networking/pluggable/reference/pi_obtainusera.asp
			/// </summary>
			/// <param name="dwOption">Value must be UA_USER_AGENT.</param>
			/// <param name="userAgent">Pointer to the user-agent setting.</param>
			/// <param name="length">On input contains the size of the pszUAOut buffer.</param>
			[DllImport("urlmon.dll", ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			public static extern int ObtainUserAgentString(int dwOption, StringBuilder userAgent, ref int length);

			/// <summary>
			/// Retrieves a DWORD value from Wininet or Urlmon for the current thread.
			/// http://msdn.microsoft.com/workshop/networking/protocols/reference/functions/urlmkgetsessionoption.asp
			/// </summary>
			/// <param name="dwOption">Integer value of an OLESESSIONOPTION enumeration that specifies the session option to be queried.</param>
			/// <param name="pBuffer">On output receives a pointer to the requested value, or null if the option is not supported.</param>
			/// <param name="dwBufferLength">Size of pBuffer.</param>
			/// <param name="pdwBufferLength">On success, receives the number of bytes written to the buffer.</param>
			/// <param name="dwReserved">Reserved.  Must be zero.</param>
			[DllImport("urlmon.dll", ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			public static extern int UrlMkGetSessionOption(int dwOption, StringBuilder pBuffer, int dwBufferLength, ref int pdwBufferLength, int dwReserved);
		}
	}
}
