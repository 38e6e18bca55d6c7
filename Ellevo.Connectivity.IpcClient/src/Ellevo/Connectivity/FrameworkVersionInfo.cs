using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Ellevo.Connectivity {
	/// <summary>
	/// Determines the highest installed .NET Framework version
	/// according to MSDN Documentation
	/// http://msdn.microsoft.com/en-us/library/hh925567.aspx
	/// http://msdn.microsoft.com/en-us/library/hh925568.aspx
	/// </summary>
	/// <remarks>Needs .NET 4.0 or higher to compile.</remarks>
	public static class FrameworkVersionInfo {

		/// <summary>
		/// Returns the version number of the highest version of .net installed on the local machine
		/// </summary>
		public static string GetInstalledVersion()
		{
			try {
				using(var hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using(var ndpKey = hklmKey.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\")) {
					var versionNames =
						from keyName in ndpKey.GetSubKeyNames()
						where keyName.StartsWith("v")
						let versionName = keyName.Substring(1)
						where versionName?.Length > 0
						select new KeyValuePair<string, RegistryKey>(versionName, ndpKey.OpenSubKey(keyName));

					KeyValuePair<Version, string>? highestVersion = null;

					foreach(var versionKeyPair in versionNames) {
						using(versionKeyPair.Value) {
							var deprecatedVersion = "deprecated".Equals(versionKeyPair.Value.GetValue(null) as string, StringComparison.OrdinalIgnoreCase);
							if (!deprecatedVersion) {
								GetHighestVersion(versionKeyPair, ref highestVersion);
							}
						}
					}

					return highestVersion?.Value;
				}
			} catch {
				/* Ignore any exceptions, just return null */
			}

			return null;
		}

		/// <summary>
		/// Checks to see if the current <paramref name="versionKeyPair"/> is higher than the <paramref name="highestVersion"/>. The <paramref name="highestVersion"/> is passed by reference so that when this method completes that parameter will have the new value.
		/// </summary>
		private static void GetHighestVersion(KeyValuePair<string, RegistryKey> versionKeyPair, ref KeyValuePair<Version, string>? highestVersion) {
			var versionKey = versionKeyPair.Value;

			var installed = versionKey.GetValue("Install") as int?;

			if(installed == 1) {
				var versionString = versionKey.GetValue("Version") as string;
				if(versionString != null) {
					if(System.Version.TryParse(versionString, out Version version)) {
						if(!highestVersion.HasValue || version > highestVersion.Value.Key) {
							var servicePack = versionKey.GetValue("SP") as int?;

							var frameworkVersion = versionKeyPair.Key;
							var release = versionKey.GetValue("Release") as int?;
							if(release != null) {
								frameworkVersion = GetFrameworkVersionFromRelease(release.Value);
							}

							highestVersion = new KeyValuePair<Version, string>(version, GetFrameworkVersionString(frameworkVersion, versionString, servicePack));
						}
					}
				}
			} else if(installed == null) {
				var versionNames =
					from subKeyName in versionKey.GetSubKeyNames()
					select new KeyValuePair<string, RegistryKey>(versionKeyPair.Key + "." + subKeyName, versionKey.OpenSubKey(subKeyName));
				foreach(var keyPair in versionNames) {
					using(keyPair.Value) {
						GetHighestVersion(keyPair, ref highestVersion);
					}
				}
			}
		}

		/// <summary>
		/// Generates the String representation of the <paramref name="name"/>, <paramref name="version"/> and <paramref name="servicePack"/> in to an easily understood format.
		/// </summary>
		private static string GetFrameworkVersionString(string name, string version, int? servicePack) {
			if(string.IsNullOrEmpty(version)) {
				return servicePack != null ? ("v" + name + "(SP" + servicePack.Value + ")") : ("v" + name);
			} else {
				if(version.StartsWith(name)) {
					return servicePack != null ? ("v" + version + "(SP" + servicePack.Value + ")") : ("v" + version);
				} else {
					return servicePack != null ? ("v" + name + "(" + version + ".SP" + servicePack.Value + ")") : ("v" + name + "(" + version + ")");
				}
			}
		}

		/// <summary>
		/// Gets The .Net Framework Version From The Release version Reported In The Registry
		/// </summary>
		/// <param name="value">The release version reported in the registry</param>
		/// <returns>The version of the .net framework</returns>
		/// <remarks>
		/// Version keys and their values can be found at https://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx and https://msdn.microsoft.com/en-us/library/bb822049(v=vs.110).aspx
		/// </remarks>
		private static string GetFrameworkVersionFromRelease(int value) {
			return
				value >= 528040 ? (value > 528372 ? value.ToString() : "4.8") :
				value >= 461808 ? "4.7.2" :
				value >= 461308 ? "4.7.1" :
				value >= 460798 ? "4.7" :
				value >= 394802 ? "4.6.2" :
				value >= 394254 ? "4.6.1" :
				value >= 393295 ? "4.6" :
				value >= 379893 ? "4.5.2" :
				value >= 378675 ? "4.5.1" :
				value >= 378389 ? "4.5" :
				null;
		}
	}
}
