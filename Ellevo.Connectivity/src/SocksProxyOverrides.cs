/*
 * Holds a user-defined SOCKS proxy address and port and stores them in their own per-user XML
 * file, apart from the HTTP override file. Save writes Server and Port elements, or deletes the
 * file when given null, and ignores any error. Load returns null when the file, its Proxy root or
 * its Server element is missing, or when reading throws, and falls back to port 1080 when the Port
 * element is missing or not an integer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml.Linq;
using QuadeRex;

#pragma warning disable 1591

namespace Ellevo.Connectivity
{
    internal class SocksProxyOverrides
    {
        public readonly string Address;
        public readonly int Port = 1080;
        private const string ProxyTag = "Proxy";
        private const string ServerTag = "Server";
        private const string PortTag = "Port";

        public SocksProxyOverrides(string address, int port)
        {
            // Only the address is checked; the port is stored as given.
            Address = address ?? throw new ArgumentNullException(nameof(address));
            Port = port;
        }

        public static void Save(SocksProxyOverrides proxy)
        {
            try
            {
                if (proxy != null)
                {
                    using (var stream = File.Create(FileName))
                    {
                        var element = new XElement(ProxyTag, new XElement(ServerTag, proxy.Address),
                                                  new XElement(PortTag, proxy.Port));
                        element.Save(stream);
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
        /// Rebuilds the override from the XML file, returning null instead of throwing on any
        /// failure.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static SocksProxyOverrides Load()
        {
            if (!File.Exists(FileName))
            {
                return null;
            }
            try
            {
                using (var stream = File.OpenRead(FileName))
                {
                    var element = XElement.Load(stream);
                    if (element.Name != ProxyTag)
                    {
                        return null;
                    }
                    int port = 1080;
                    XElement server = element.Element(ServerTag);
                    if (server == null || server.Value == null)
                    {
                        return null;
                    }
                    XElement sPort = element.Element(PortTag);
                    // TryParse sets port to 0 on failure, so the default is set again, e.g. a Port
                    // of "abc" loads as 1080.
                    if (sPort == null || sPort.Value == null || !int.TryParse(sPort.Value, out port))
                    {
                        port = 1080;
                    }
                    return new SocksProxyOverrides(server.Value, port);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses its own file name, so saving or deleting SOCKS settings leaves ProxyOverride.xml
        /// untouched.
        /// </summary>
        private static string FileName { get { return MvEnvironment.GetUserFilePath("SocksProxyOverride.xml", true); } }
    }
}
