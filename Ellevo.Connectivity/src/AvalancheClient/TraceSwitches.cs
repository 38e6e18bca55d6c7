using System.Diagnostics;
using Microsoft.Win32;
#if TRACE
using System.Runtime.CompilerServices;
using QuadeRex;
using QuadeRex.Diagnostics;
using Newtonsoft.Json;
#endif

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Trace switches to control tracing behavior in various parts of this namespace.
    /// To change settings, edit the appropriate fields in
    /// <code>HKEY_CURRENT_USER\Software\<see cref="MvEnvironment.RegistryRootKey"/>\Diagnostics\TraceSwitches</code>.
    /// </summary>
    public static class TraceSwitches
    {
        /// <summary>
        /// Controls whether to output decoded Avalanche responses.
        /// </summary>
        public static readonly TraceSwitch AvalancheDecodedResponses;
        /// <summary>
        /// Controls whether the HTTP layer outputs timestamps of all operations.
        /// </summary>
        public static readonly TraceSwitch AvalancheTraffic;
        /// <summary>
        /// Controls whether to output Avalanche request bodies.
        /// </summary>
        public static readonly TraceSwitch AvalancheRequestBodies;
        /// <summary>
        /// Controls whether the HTTP layer outputs timestamps of all operations.
        /// </summary>
        public static readonly TraceSwitch SymbolTreeServiceApiTraffic;
        /// <summary>
        /// Controls whether to output decoded Symbol Tree Service responses.
        /// </summary>
        public static readonly TraceSwitch SymbolTreeServiceApiDecodedResponses;

        static TraceSwitches()
        {
            AvalancheDecodedResponses = new TraceSwitch("Avalanche.DecodedResponses",
                "Controls whether to output decoded Avalanche responses.")
            {
                Level = TraceLevel.Off
            };
            AvalancheTraffic = new TraceSwitch("Avalanche.Traffic",
                "Controls whether the HTTP layer outputs timestamps of all operations.")
            {
                Level = TraceLevel.Off
            };
            AvalancheRequestBodies = new TraceSwitch("Avalanche.RequestBodies",
                "Controls whether to output Avalanche request bodies.")
            {
                Level = TraceLevel.Off
            };

            SymbolTreeServiceApiTraffic = new TraceSwitch("SymbolTreeService.Traffic",
                "Controls whether the HTTP layer outputs timestamps of all operations.")
            {
                Level = TraceLevel.Off
            };
            SymbolTreeServiceApiDecodedResponses = new TraceSwitch("SymbolTreeService.DecodedResponses",
                "Controls whether to output decoded Symbol Tree Service responses.")
            {
                Level = TraceLevel.Off
            };

            // Read settings.
            using (RegistryKey key = Registry.CurrentUser?.OpenSubKey(
                @"Software\" + MvEnvironment.RegistryRootKey + @"\Diagnostics\TraceSwitches", false))
            {
                Configure(key, AvalancheDecodedResponses);
                Configure(key, AvalancheTraffic);
                Configure(key, AvalancheRequestBodies);

                Configure(key, SymbolTreeServiceApiTraffic);
                Configure(key, SymbolTreeServiceApiDecodedResponses);
            }
        }

        private static void Configure(RegistryKey key, TraceSwitch x)
        {
            object regkey_settingValue = key?.GetValue(x.DisplayName, 0,
                RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (regkey_settingValue is int regkey_intValue)
            {
                x.Level = (TraceLevel) regkey_intValue;
            }
        }
    }
}
