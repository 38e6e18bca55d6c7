namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Switches for load tests of the message handlers.
    /// </summary>
    internal static class DiagnosticSwitches
    {
        /// <summary>When above 1, every update message is handed to its listener this many times.</summary>
        public static int? MultiplyMessagesFactor { get; set; }
    }
}
