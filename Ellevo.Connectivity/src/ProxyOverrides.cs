using System;
using System.IO;
using System.Xml.Linq;
using QuadeRex;

#pragma warning disable 1591

namespace Ellevo.Connectivity
{
    internal sealed class ProxyOverrides
    {
        private readonly string _username;
        private const string ProxyTag = "Proxy";
        private const string ServerTag = "Server";
        private const string UsernameTag = "Username";
        private const string PasswordTag = "Password";
        private const string OverridesFileName = "ProxyOverride.xml";

        public ProxyOverrides(string address, string username, string password)
        {
            if (address == null || username == null || password == null)
                throw new ArgumentNullException();

            // Constructing the Uri throws UriFormatException for an address that does not form a
            // valid http URI; the object itself is discarded.
            new Uri("http://" + address); //for the time being check the format of the address, but build other URIs in other ways
            Address = address;
            _username = username;
            Password = password;
        }

        public string Address { get; }

        public string Username
        {
            get
            {
                int index = _username.IndexOf('\\');
                if (index >= 0)
                    return _username.Substring(index + 1);
                return _username;
            }
        }

        public string Domain
        {
            get
            {
                int index = _username.IndexOf('\\');
                if (index >= 0)
                    return _username.Substring(0, index);
                return null;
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

        /// <summary>
        /// Stores _username with any domain prefix, so Load can rebuild the same Username and
        /// Domain split.
        /// </summary>
        public static void Save(ProxyOverrides proxy)
        {
            try
            {
                if (proxy != null)
                {
                    // File.Create replaces any existing file, so only the latest saved proxy is
                    // kept.
                    using (var stream = File.Create(FileName))
                    {
                        var element = new XElement(ProxyTag, new XElement(ServerTag, proxy.Address),
                                                  new XElement(UsernameTag, proxy._username),
                                                  new XElement(PasswordTag, proxy.Password));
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

        public static ProxyOverrides Load()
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
                    // Returns null for a file whose root element is not named Proxy.
                    if (element.Name != ProxyTag)
                    {
                        return null;
                    }
                    XElement server = element.Element(ServerTag);
                    if (server == null || server.Value == null)
                    {
                        return null;
                    }
                    XElement username = element.Element(UsernameTag);
                    if (username == null || username.Value == null)
                    {
                        return null;
                    }
                    XElement password = element.Element(PasswordTag);
                    if (password == null || password.Value == null)
                    {
                        return null;
                    }
                    // The constructor can throw for a badly formed address; the catch below turns
                    // that into null as well.
                    return new ProxyOverrides(server.Value, username.Value, password.Value);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolved on each access through MvEnvironment.GetUserFilePath.
        /// </summary>
        private static string FileName { get { return MvEnvironment.GetUserFilePath(OverridesFileName, true); } }
    }
}
