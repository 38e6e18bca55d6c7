namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// An error the server reported, with its code.
    /// </summary>
    public class ServerErrorMessage : ErrorMessage
    {
        public ServerErrorMessage(int errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        public int ErrorCode { get; }

        public string Message { get; }

        public override string ToString() => string.IsNullOrEmpty(Message) ? $"Server error {ErrorCode}." : Message;
    }
}
