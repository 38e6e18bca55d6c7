using System;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A request to the curve data hub (Cdh.*) that the server refused: its message, details and what the user is told to do.
    /// </summary>
    public class CdhException : Exception
    {
        public CdhException(string message, Exception innerException, string details)
            : base(message, innerException)
        {
            Details = details;
        }

        public string Details { get; }
        public string DialogInstructions { get; set; }
        public string FailureReason { get; set; }
    }
}
