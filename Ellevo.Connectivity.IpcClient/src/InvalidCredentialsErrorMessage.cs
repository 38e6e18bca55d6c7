namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The credentials were refused.
    /// </summary>
    public class InvalidCredentialsErrorMessage : ErrorMessage
    {
        public InvalidCredentialsErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString() => Message;
    }
}
