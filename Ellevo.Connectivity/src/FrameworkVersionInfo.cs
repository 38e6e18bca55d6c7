/*
 * Reads the .NET Framework setup entries from the 32-bit view of the local machine registry and
 * returns a display string for the highest installed version, or null. GetInstalledVersion walks
 * the version subkeys, skips those marked deprecated, and hands each to GetHighestVersion.
 * GetHighestVersion recurses into nested subkeys and updates one shared nullable pair that holds
 * the best Version and its label. The label comes from GetFrameworkVersionString, and the name
 * part comes from GetFrameworkVersionFromRelease when a Release value exists. Any exception on the
 * way makes the result null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Win32;

namespace Ellevo.Connectivity
{
    public static class FrameworkVersionInfo
    {
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"
          , Justification = "None of what goes on here should cause a problem.")]
        public static string GetInstalledVersion()
        {
            try
            {
                // Opening the registry key
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    // The query is lazy, so each subkey is opened only when the loop reaches it
                    // and is then disposed by the using below; a key named just "v" leaves an
                    // empty name and is dropped.
                    var possibleVersionKeys = ndpKey.GetSubKeyNames()
                            .Where(keyName => keyName.StartsWith("v")) // only care about version keys
                                .Select(keyName => new { keyName, versionName = keyName.Substring(1) }) // remove the v in front of the version name
                                .Where(c => c.versionName?.Length > 0) // try not to cause exceptions
                                .Select(c => new KeyValuePair<string, RegistryKey>(c.versionName, ndpKey.OpenSubKey(c.keyName)));
                    // Key holds the parsed Version used for comparison; Value holds the label that
                    // is returned.
                    KeyValuePair<Version, string>? highestVersion = null;
                    foreach (var versionKey in possibleVersionKeys)
                    using (versionKey.Value)
                    {
                        // checks for the deprecated value in the version key
                        if ("deprecated".Equals(versionKey.Value.GetValue(null) as string, StringComparison.OrdinalIgnoreCase))
                            continue;
                        GetHighestVersion(versionKey, ref highestVersion);
                    }
                    // Stays null when no key had Install set to 1 with a parseable Version.
                    return highestVersion?.Value;
                }
            }
            catch
            {
                // Any number of exceptions could be thrown from doing registry searches.
                // Since there is no documentation on the Install registry value,
                // we take care about all possibilities.
                return null;
            }
        }

        /// <summary>
        /// Only keys with Install equal to 1 are candidates; a key with no Install value is
        /// searched through its subkeys, and any other Install value skips the key and everything
        /// below it. For example, "v4" without Install and its subkey "Full" give the name
        /// "4.Full".
        /// </summary>
        private static void GetHighestVersion(KeyValuePair<string, RegistryKey> versionKeyPair, ref KeyValuePair<Version, string>? highestVersion)
        {
            var versionKey = versionKeyPair.Value;
            var install = versionKey.GetValue("Install") as int?;
            if (install == 1)
            {
                if (versionKey.GetValue("Version") is string versionString && Version.TryParse(versionString, out var version))
                {
                    // Uses a strict comparison, so on equal versions the first key found is kept.
                    if (highestVersion == null || version > highestVersion.Value.Key)
                    {
                        // found a return value that used the Install flag and has a higher version, so grab the service pack
                        var servicePackLevel = versionKey.GetValue("SP") as int?;
                        var name = versionKeyPair.Key;
                        // A Release value replaces the registry-derived name with the name from
                        // the release table.
                        if (versionKey.GetValue("Release") is int releaseValue)
                        {
                            name = GetFrameworkVersionFromRelease(releaseValue);
                        }
                        highestVersion = new KeyValuePair<Version, string>(version, GetFrameworkVersionString(name, versionString, servicePackLevel));
                    }
                }
            }
            else if (install == null)
            {
                // if there is no install value at this point, we search through the subkeys
                foreach (var subKeyName in versionKey.GetSubKeyNames())
                {
                    var innerVersionKey = new KeyValuePair<string, RegistryKey>($"{versionKeyPair.Key}.{subKeyName}", versionKey.OpenSubKey(subKeyName));
                    using (innerVersionKey.Value)
                        GetHighestVersion(innerVersionKey, ref highestVersion);
                }
            }
        }

        /// <summary>
        /// Examples: name "4.8", version "4.8.03761", no SP gives "v4.8.03761"; name "4.Full",
        /// version "4.8.0", SP 1 gives "v4.Full(4.8.0.SP1)"; an empty version gives "v4.Full".
        /// </summary>
        private static string GetFrameworkVersionString(string name, string version, int? servicePack)
        {
            if (string.IsNullOrEmpty(version))
                return servicePack == null ? $"v{name}" : $"v{name}(SP{servicePack})";
            if (version.StartsWith(name))
                return servicePack == null ? $"v{version}" : $"v{version}(SP{servicePack})";
            return servicePack == null ? $"v{name}({version})" : $"v{name}({version}.SP{servicePack})";
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest, so the first match wins: 461814 fails
        /// 528040 and then matches 461808, giving "4.7.2". Values above 528372 come back as their
        /// own digits, and values below 378389 give null.
        /// </summary>
        private static string GetFrameworkVersionFromRelease(int value)
        {
            return
                value > 528372 ? value.ToString()
              : value >= 528040 ? "4.8"
              : value >= 461808 ? "4.7.2"
              : value >= 461308 ? "4.7.1"
              : value >= 460798 ? "4.7"
              : value >= 394802 ? "4.6.2"
              : value >= 394254 ? "4.6.1"
              : value >= 393295 ? "4.6"
              : value >= 379893 ? "4.5.2"
              : value >= 378675 ? "4.5.1"
              : value >= 378389 ? "4.5"
              : null;
        }
    }
}
