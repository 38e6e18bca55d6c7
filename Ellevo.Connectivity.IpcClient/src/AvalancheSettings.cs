/*
 * Holds two non-empty address strings and a positive connection limit as read-only values, checked
 * once when the object is built.
 */
using QuadeRex.Diagnostics;

namespace Ellevo.Connectivity.IpcClient
{
    public class AvalancheSettings
    {
        private const string __defaultAddress = "https://query.marketserver.example/";
        private const int __defaultConnectionLimit = 10;
        /// <summary>
        /// Built at type initialisation with the same address passed as both the default and the
        /// bootstrap address and a limit of 10, so it passes the constructor checks.
        /// </summary>
        public static AvalancheSettings Default { get; } = new AvalancheSettings(__defaultAddress, __defaultAddress, __defaultConnectionLimit);

        public AvalancheSettings(string defaultAddress, string bootstrapAddress, int connectionLimit)
        {
            ExceptionHelpers.ThrowIfNullOrEmpty(defaultAddress, nameof(defaultAddress));
            ExceptionHelpers.ThrowIfNullOrEmpty(bootstrapAddress, nameof(bootstrapAddress));

            // A limit of zero or below is rejected, so 1 is the smallest accepted value.
            if (connectionLimit < 1)
                ExceptionHelpers.ThrowArgumentOutOfRange(nameof(connectionLimit));

            DefaultAddress = defaultAddress;
            BootstrapAddress = bootstrapAddress;
            ConnectionLimit = connectionLimit;
        }

        public string DefaultAddress { get; }

        public string BootstrapAddress { get; }

        public int ConnectionLimit { get; }
    }
}
