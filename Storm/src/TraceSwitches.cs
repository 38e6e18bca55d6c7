using System.Diagnostics;
using Microsoft.Win32;
using QuadeRex;

namespace Storm
{
    /// <summary>
    /// TraceSwitches like the one's in DotNet to control the output of this library if
    /// tracing is enabled.
    /// </summary>
    internal static class TraceSwitches
    {
        /// <summary>
        /// Activates tracing of Rtd invocations.
        /// 
        /// 1: Logs in, 2: Logs out, 4: All other invocations. To log everything, sum those up (or set it to 7).
        /// Off should disable all tracing.
        /// </summary>
        public static readonly TraceSwitch RtdIn;

        /// <summary>
        /// Activates tracing of values passed to Excel.
        /// 
        /// 1: Every time excel is notified, 2: If data is requested multiple times. (To log everything, set this to 3.) 
        /// Off should disable all tracing.
        /// </summary>
        public static readonly TraceSwitch RtdUpdates;

        static TraceSwitches()
        {
            RtdIn = new TraceSwitch("Storm.RtdIn", "Controls whether calls into RTD are traced.") { Level = TraceLevel.Off };
            RtdUpdates = new TraceSwitch("Storm.RtdUpdates", "Controls whether values that RTD sends into Excel are traced.") { Level = TraceLevel.Off };
            using (var switchesKey = Registry.CurrentUser?.OpenSubKey(@"Software\" + MvEnvironment.RegistryRootKey + @"\Diagnostics\TraceSwitches", false))
            {
                Configure(switchesKey, RtdIn);
                Configure(switchesKey, RtdUpdates);
            }
        }

        private static void Configure(RegistryKey key, TraceSwitch x)
        {
            if (key == null)
                return;
            var value = key.GetValue(x.DisplayName, 0, RegistryValueOptions.DoNotExpandEnvironmentNames) as int?;
            if (value.HasValue)
                x.Level = value.Value > (int)TraceLevel.Verbose ? TraceLevel.Verbose : (TraceLevel)value.Value;
        }
    }
}
