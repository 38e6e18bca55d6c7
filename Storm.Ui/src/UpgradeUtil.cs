using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using QuadeRex;

namespace Storm.Ui
{
    /// <summary>
    /// Loads and saves <see cref="UpgradeSettings"/> as JSON beside the user's other add-in settings (Storm\UpgradeSettings.json).
    /// </summary>
    internal static class UpgradeUtil
    {
        private static string SettingsPath =>
            MvEnvironment.GetUserFilePath(Path.Combine("Storm", "UpgradeSettings.json"), tryCreateFoldersOnPath: true);

        /// <summary>
        /// The saved settings, or the defaults where there are none or they can't be read.
        /// </summary>
        public static UpgradeSettings LoadLocalSettings()
        {
            try
            {
                var path = SettingsPath;
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<UpgradeSettings>(File.ReadAllText(path)) ?? new UpgradeSettings();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Unable to read the upgrade settings: {0}", ex);
            }
            return new UpgradeSettings();
        }

        public static void SaveLocally(UpgradeSettings settings)
        {
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
