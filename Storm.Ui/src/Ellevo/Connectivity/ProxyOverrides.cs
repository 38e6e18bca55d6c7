/*
 * Keeps a user-chosen HTTP proxy (address plus account) and persists it as a small XML document in
 * a per-user file. The constructor rejects null parts and addresses that do not form a URI. The
 * stored account string is split on demand into Domain and Username. Save writes the file or,
 * given null, deletes it; Load reads it back, returning null when the file is absent, malformed or
 * lacks any of the three elements. Both swallow every exception, so callers only see a null result
 * or no effect.
 */
using System;
using System.IO;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Connectivity
{
	// XML proxy format
	// <Proxy>
	//   <Server>203.0.113.7</Server>
	//   <Username>User</Username>
	//   <Password>Pass</Password>
	// </Proxy>

	internal sealed class ProxyOverrides
	{
		private readonly string _username;

		public ProxyOverrides(string address, string username, string password)
		{
			if (address == null || username == null || password == null)
			{
				throw new ArgumentNullException();
			}

			new Uri("http://" + address);

			Address = address;
			_username = username;
			Password = password;
		}

		public string Address { get; }

		public string Username
		{
			get
			{
				int idxDomainSeparator = _username.IndexOf('\\');
				return idxDomainSeparator < 0 ? _username : _username.Substring(idxDomainSeparator + 1);
			}
		}

		public string Domain
		{
			get
			{
				int idxDomainSeparator = _username.IndexOf('\\');
				return idxDomainSeparator < 0 ? null : _username.Substring(0, idxDomainSeparator);
			}
		}

		public string Password { get; }

		public Uri Uri
		{
			get
			{
				if (Address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					return new Uri(Address);
				}
				return new Uri("http://" + Address);
			}
		}

		private static string FileName => MvEnvironment.GetUserFilePath(OverridesFileName, true);

		private const string ProxyTag = "Proxy";
		private const string ServerTag = "Server";
		private const string UsernameTag = "Username";
		private const string PasswordTag = "Password";
		private const string OverridesFileName = "ProxyOverride.xml";

		public static void Save(ProxyOverrides proxy)
		{
			try
			{
				if (proxy != null)
				{
					using (var file = File.Create(FileName))
					{
						// Writes the raw account string, including any domain prefix, so Load
						// restores Domain and Username unchanged.
						var element = new XElement(
							ProxyTag,
							new XElement(ServerTag, proxy.Address),
							new XElement(UsernameTag, proxy._username),
							new XElement(PasswordTag, proxy.Password));
						element.Save(file);
					}
				}
				else
				{
					if (File.Exists(FileName))
					{
						File.Delete(FileName);
					}
				}
			}
			catch
			{
				// should be silent and not broke current operation
			}
		}

		public static ProxyOverrides Load()
		{
			if (!File.Exists(FileName))
			{
				return null;
			}

			try
			{
				using (var file = File.OpenRead(FileName))
				{
					var element = XElement.Load(file);
					// The root must be named Proxy; any other document is rejected as a whole
					// rather than partly read.
					if (element.Name != ProxyTag)
					{
						// invalid proxy file
						return null;
					}

					var server = element.Element(ServerTag);
					if (server == null || server.Value == null)
					{
						return null;
					}

					var username = element.Element(UsernameTag);
					if (username == null || username.Value == null)
					{
						return null;
					}

					var password = element.Element(PasswordTag);
					if (password?.Value == null)
					{
						return null;
					}

					// The constructor revalidates the address; a bad one throws, and the catch
					// below turns that into null.
					return new ProxyOverrides(server.Value, username.Value, password.Value);
				}
			}
			catch
			{
				// corrupted proxy
				return null;
			}
		}
	}
}
