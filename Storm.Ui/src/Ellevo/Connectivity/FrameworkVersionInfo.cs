/*
 * Reads the 32-bit view of the local machine's .NET Framework setup registry tree and reports the
 * highest installed framework as a display string, or null if nothing qualifies or reading throws.
 * GetInstalledVersion opens each subkey whose name starts with "v", skips those whose default
 * value is "deprecated", and passes each to GetHighestVersion. GetHighestVersion searches child
 * keys when no integer Install value exists. For keys with Install equal to 1, it keeps the entry
 * with the largest parsed Version in a shared ref pair. The winning label comes from the joined
 * key names or the Release mapping, formatted with the Version and SP values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Connectivity
{
	/// <summary>
	/// Class that provides various information about the .NET framework versions
	/// installed on the machine
	/// </summary>
	public static class FrameworkVersionInfo
	{
		private const string regkeyNDPPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";
		private const string INSTALL = "Install";
		private const string VERSION = "Version";
		private const string SERVICEPACK = "SP";
		private const string RELEASE = "Release";

		/// <summary>
		/// Gets the version of the framework installed on the machine.
		/// </summary>
		/// <returns>version of the framework or null if the reading failed</returns>
		public static string GetInstalledVersion()
		{
			try
			{
				using (var ndpRegistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var ndpKey = ndpRegistry.OpenSubKey(regkeyNDPPath))
				{
					// A key named just "v" is dropped because its remainder is empty; each subkey
					// is opened lazily during enumeration and disposed by the using below.
					var versions = from keyName in ndpKey.GetSubKeyNames() where keyName.StartsWith("v") select new { keyName, versionName = keyName.Substring(1) } into a where a.versionName?.Length > 0 select new KeyValuePair<string, RegistryKey>(a.versionName, ndpKey.OpenSubKey(a.keyName));

					// Key is the parsed Version used for comparison; Value is the formatted label
					// returned.
					KeyValuePair<Version, string>? highestVersion = null;
					foreach (var version in versions)
					{
						using (var versionKey = version.Value)
						{
							if ("deprecated".Equals(versionKey.GetValue(null) as string, StringComparison.OrdinalIgnoreCase))
								continue;

							GetHighestVersion(version, ref highestVersion);
						}
					}

					return highestVersion?.Value;
				}
			}
			catch
			{
				// Unable to read registry
			}
			return null;
		}

		private static void GetHighestVersion(KeyValuePair<string, RegistryKey> versionKeyPair, ref KeyValuePair<Version, string>? highestVersion)
		{
			RegistryKey versionKey = versionKeyPair.Value;

			// Install equal to 1 marks an installed entry; a missing or non-integer value makes
			// the key a grouping node; any other integer excludes the key.
			int? installValue = versionKey.GetValue(INSTALL) as int?;
			if (installValue == 1)
			{
				var version = versionKey.GetValue(VERSION) as string;
				Version v;
				// Only a strictly greater version replaces the current best, so among equal
				// versions the first one visited wins.
				if (version != null && Version.TryParse(version, out v) && (highestVersion == null || v > highestVersion.Value.Key))
				{
					var sp = versionKey.GetValue(SERVICEPACK) as int?;
					var versionName = versionKeyPair.Key;
					var releaseKey = versionKey.GetValue(RELEASE) as int?;
					if (releaseKey != null)
						versionName = GetFrameworkVersionFromRelease(releaseKey.Value); // Getting detailed name from release

					highestVersion = new KeyValuePair<Version, string>(v, GetFrameworkVersionString(versionName, version, sp));
				}
			}
			else if (installValue == null)
			{
				// Child names are appended with a dot, so key "4" with child "Full" is named
				// "4.Full".
				var newKeys = versionKey.GetSubKeyNames().Select(subKeyName => new KeyValuePair<string, RegistryKey>(versionKeyPair.Key + "." + subKeyName, versionKey.OpenSubKey(subKeyName)));
				foreach (var newKeyPair in newKeys)
					using (newKeyPair.Value)
						GetHighestVersion(newKeyPair, ref highestVersion);
			}
		}

		private static string GetFrameworkVersionString(string name, string version, int? servicePack)
		{
			if (!string.IsNullOrEmpty(version))
			{
				// For example, name "4.8" with version "4.8.1" and no SP gives "v4.8.1", while
				// name "4.Full" gives "v4.Full(4.6.1)".
				if (version.StartsWith(name))
				{
					return servicePack == null ? "v" + version : string.Format("v{0}(SP{1})", version, servicePack.Value);
				}
				else
				{
					return servicePack == null ? "v" + name + "(" + version + ")" : string.Format("v{0}({1}.SP{2})", name, version, servicePack.Value);
				}
			}
			else
			{
				return servicePack == null ? "v" + name : string.Format("v{0}(SP{1})", name, servicePack.Value);
			}
		}

		// Source: http://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx
		// It's incomplete for simplicity.
		private static string GetFrameworkVersionFromRelease(int value)
		{
			// Releases above the highest listed threshold are returned as the raw number.
			if (value > 528372)
			{
				return value.ToString();
			}
			// Thresholds are tested in descending order, so 461900 yields "4.7.2"; values below
			// 378389 yield null.
			if (value >= 528040)
			{
				return "4.8";
			}
			else if (value >= 461808)
			{
				return "4.7.2";
			}
			else if (value >= 461308)
			{
				return "4.7.1";
			}
			else if (value >= 460798)
			{
				return "4.7";
			}
			else if (value >= 394802)
			{
				return "4.6.2";
			}
			else if (value >= 394254)
			{
				return "4.6.1";
			}
			else if (value >= 393295)
			{
				return "4.6";
			}
			else if (value >= 379893)
			{
				return "4.5.2";
			}
			else if (value >= 378675)
			{
				return "4.5.1";
			}
			else if (value >= 378389)
			{
				return "4.5";
			}
			return null;
		}
	}
}
