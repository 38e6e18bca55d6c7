/*
 * Holds an optional SOCKS proxy address and port and stores them as XML in a per-user file. Save
 * writes the file, or deletes it when given null, and ignores any error. Load returns null when
 * the file is missing, unreadable, not rooted at Proxy or lacks a Server element. A missing or
 * unparseable Port falls back to 1080 instead of failing.
 */
using System;
using System.IO;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Connectivity
{
	internal class SocksProxyOverrides
	{
		private const int DefaultSocksPort = 1080;

		public readonly string Address;
		public readonly int Port = DefaultSocksPort;

		public SocksProxyOverrides(string address, int port)
		{
			// A null address throws; the port is taken unchanged.
			Address = address ?? throw new ArgumentNullException(nameof(address));
			Port = port;
		}

		private static string FileName => MvEnvironment.GetUserFilePath(OverridesFileName, true);

		private const string ProxyTag = "Proxy";
		private const string ServerTag = "Server";
		private const string PortTag = "Port";
		private const string OverridesFileName = "SocksProxyOverride.xml";

		public static void Save(SocksProxyOverrides proxy)
		{
			try
			{
				if (proxy != null)
				{
					using (var file = File.Create(FileName))
					{
						var element = new XElement(
							ProxyTag,
							new XElement(ServerTag, proxy.Address),
							new XElement(PortTag, proxy.Port));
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

		public static SocksProxyOverrides Load()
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
					if (element.Name != ProxyTag)
					{
						// invalid proxy file
						return null;
					}

					var port = 1080;
					var server = element.Element(ServerTag);
					if (server == null || server.Value == null)
					{
						return null;
					}

					var serverPort = element.Element(PortTag);
					// int.TryParse sets port to 0 on failure, so the default must be reassigned
					// below; "abc" yields 1080, while "2080" is kept as 2080, as is any other
					// value that parses as an int.
					if (serverPort == null || serverPort.Value == null || !int.TryParse(serverPort.Value, out port))
					{
						port = 1080;
					}

					return new SocksProxyOverrides(server.Value, port);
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
