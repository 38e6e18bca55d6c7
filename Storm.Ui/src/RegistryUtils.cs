using Microsoft.Win32;
using QuadeRex;

namespace Storm.Ui
{
    /// <summary>
    /// The user's add-in settings under HKCU\Software\BraveTia\ExcelTools (the key HKLM holds the install settings under).
    /// </summary>
    internal static class RegistryUtils
    {
        private static readonly string KeyPath = @"Software\" + MvEnvironment.RegistryRootKey + @"\ExcelTools";

        public static object ReadRaw(string name)
        {
            using (var key = Registry.CurrentUser?.OpenSubKey(KeyPath))
                return key?.GetValue(name);
        }

        public static bool ReadBool(string name)
        {
            return ReadBoolWithDefault(name, false);
        }

        public static bool ReadBoolWithDefault(string name, bool defaultVal)
        {
            return ReadRaw(name) is int value ? value != 0 : defaultVal;
        }

        public static void WriteBool(string name, bool value)
        {
            using (var key = Registry.CurrentUser?.CreateSubKey(KeyPath))
                key?.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
