/*
 * Holds a proxy server address with its credentials and persists them as a small XML file at the
 * path that MvEnvironment.GetUserFilePath gives for ProxyOverride.xml. Save writes the values or,
 * given null, deletes the file. Load reads them back through the constructor, and returns null
 * instead of throwing when anything is missing or invalid.
 */
using System;
using System.IO;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Connectivity {
	/// <summary>This is an immutable class</summary>
	internal sealed class ProxyOverrides {
		private readonly string _username;

		private const string ProxyTag = "Proxy";
		private const string ServerTag = "Server";
		private const string UsernameTag = "Username";
		private const string PasswordTag = "Password";
		private const string OverridesFileName = "ProxyOverride.xml";

		public ProxyOverrides(string address, string username, string password) {
			if(address == null || username == null || password == null) {
				throw new ArgumentNullException();
			}
			//Test if it's a valid Uri
			var check = new Uri("http://" + address);
			Address = address;
			_username = username;
			Password = password;
		}

		public string Address {
			get;
		}

		public string Username {
			get {
				// Splits on the first backslash: "dom\name" gives Username "name" and Domain
				// "dom"; without a backslash, Username is the whole value and Domain is null.
				var indexBackSlashCharacter = _username.IndexOf('\\');
				return indexBackSlashCharacter >= 0 ? _username.Substring(indexBackSlashCharacter + 1) : _username;
			}
		}

		public string Domain {
			get {
				var indexBackSlashCharacter = _username.IndexOf('\\');
				return indexBackSlashCharacter >= 0 ? _username.Substring(0, indexBackSlashCharacter) : null;
			}
		}

		public string Password {
			get;
		}

		public Uri Uri =>
			Address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Address.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? new Uri(Address) : new Uri("http://" + Address);

		private static string FileName => MvEnvironment.GetUserFilePath(OverridesFileName, true);

		public static void Save(ProxyOverrides proxy) {
			try {
				if(proxy != null) {
					using(var stream = File.Create(FileName))
					{
						// Stores the raw username with its domain included, so Load can rebuild
						// both Domain and Username from it.
						var xDoc = new XElement(
							ProxyTag,
							new XElement(ServerTag, proxy.Address),
							new XElement(UsernameTag, proxy._username),
							new XElement(PasswordTag, proxy.Password)
						);
						xDoc.Save(stream);
					}
				} else if(File.Exists(FileName)) {
					File.Delete(FileName);
				}
			} catch {
			}
		}

		/// <summary>
		/// Returns null when the file is absent, the root is not Proxy, any of Server, Username or
		/// Password is missing, or reading the file or running the constructor throws.
		/// </summary>
		public static ProxyOverrides Load() {
			if(!File.Exists(FileName)) {
				return null;
			}
			try {
				using(var stream = File.OpenRead(FileName)) {
					var xDoc = XElement.Load(stream);
					if(xDoc.Name != ProxyTag) {
						return null;
					}
					var xAddress = xDoc.Element(ServerTag);
					if(xAddress == null || xAddress.Value == null) {
						return null;
					}
					var xUserName = xDoc.Element(UsernameTag);
					if(xUserName == null || xUserName.Value == null) {
						return null;
					}
					var xPassword = xDoc.Element(PasswordTag);
					if(xPassword == null || xPassword.Value == null) {
						return null;
					}
					var ret = new ProxyOverrides(xAddress.Value, xUserName.Value, xPassword.Value);
					return ret;
				}
			} catch {
				return null;
			}
		}
	}
}
