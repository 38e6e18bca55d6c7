using System.Diagnostics;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Trace switches of the server connection; set them in the application's configuration.
    /// </summary>
    public static class TraceSwitches
    {
        /// <summary>Controls whether decoded responses are traced.</summary>
        public static readonly TraceSwitch DecodedResponses = new TraceSwitch("IpcClient.DecodedResponses", "Decoded server responses", "Off");

        /// <summary>Controls whether sent and received messages are traced.</summary>
        public static readonly TraceSwitch Traffic = new TraceSwitch("IpcClient.Traffic", "Server traffic", "Off");
    }
}
