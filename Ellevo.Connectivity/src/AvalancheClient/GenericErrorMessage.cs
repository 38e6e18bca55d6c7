using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Avalanche message
    /// </summary>
    public class GenericErrorMessage : ErrorMessage
    {
        /// <summary>
        /// Avalanche message
        /// </summary>
        public readonly string Message;

        /// <summary>
        /// Creates new Avalanche message
        /// </summary>
        /// <param name="message"></param>
        public GenericErrorMessage(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Converts this message to the string
        /// </summary>
        /// <returns>String with message text</returns>
        public override string ToString()
        {
            return Message;
        }
    }
}
