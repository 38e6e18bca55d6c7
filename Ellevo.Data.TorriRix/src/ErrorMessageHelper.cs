/*
 * Renders a possibly null error message as text, falling back to a given or default string.
 */
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    public static class ErrorMessageHelper
    {
        public static string AsString(this ErrorMessage msg, string textIfNull = null)
        {
            return msg == null ? (textIfNull ?? "Internal error.") : msg.ToString();
        }
    }
}
