namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The server refused the login that a query waited for.
    /// </summary>
    public class LoginFailedErrorMessage : ErrorMessage
    {
        public LoginFailedErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString() => string.IsNullOrEmpty(Message) ? "Login failed." : Message;
    }
}
