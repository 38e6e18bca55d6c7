/*
 * Stores a user-chosen SOCKS proxy address and port as a small XML document in a per-user file,
 * with root Proxy and children Server and Port. Save writes the file, or deletes it when given
 * null. Load reads it back and returns null when the file is missing or unusable. Both methods
 * swallow errors.
 */
using System;
using System.IO;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Connectivity
{
    /// <summary>
    /// Contains client requested proxy host and port overrides.
    /// </summary>
    internal class SocksProxyOverrides
    {
        const int DefaultPort = 1080;

        public readonly string Address;
        /// <summary>
        /// The constructor always assigns Port, so this initializer has no effect on constructed
        /// instances.
        /// </summary>
        public readonly int Port = DefaultPort;

        public SocksProxyOverrides(string address, int port)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
            Port = port;
        }

        /// <summary>
        /// Saves the SOCKS proxy overrides.
        /// </summary>
        /// <param name="proxy">SOCKS proxy.</param>
        public static void Save(SocksProxyOverrides proxy)
        {
            try
            {
                // Passing null deletes the stored file, so a later Load returns null.
                if (proxy is not null)
                {
                    using var stream = File.Create(FileName);
                    var xel = new XElement("Proxy",
                                    new XElement("Server", proxy.Address),
                                    new XElement("Port", proxy.Port)
                                );
                    xel.Save(stream);
                }
                else
                {
                    if (File.Exists(FileName))
                        File.Delete(FileName);
                }
            }
            catch { /* Never mind. */ }
        }

        /// <summary>
        /// Loads the SOCKS proxy overrides.
        /// </summary>
        public static SocksProxyOverrides Load()
        {
            if (!File.Exists(FileName))
                return null;

            try
            {
                using var stream = File.OpenRead(FileName);
                XElement xel = XElement.Load(stream);
                // A file whose root element is not Proxy is ignored.
                if (xel.Name != "Proxy")
                    return null;

                int port = DefaultPort;

                XElement xelm = xel.Element("Server");
                // The Server element is required; without it the whole override is discarded.
                if (xelm is null || xelm.Value is null)
                    return null;

                XElement xelp = xel.Element("Port");
                // A missing or non-numeric port falls back to 1080; for example, a Port element
                // holding "abc" gives 1080. The parsed number's range is not checked.
                if ((xelp is null) || (xelp.Value is null) || !int.TryParse(xelp.Value, out port))
                    port =  DefaultPort;

                return new SocksProxyOverrides(xelm.Value, port);
            }
            catch
			{
                // Any read or XML parse failure gives the same result as having no file.
                return null;
			}
        }

        /// <summary>
        /// The path is looked up again each time the property is read.
        /// </summary>
        static string FileName => MvEnvironment.GetUserFilePath("SocksProxyOverride.xml", true);
    }
}
