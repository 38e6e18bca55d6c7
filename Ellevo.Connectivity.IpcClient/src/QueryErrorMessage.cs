namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// An error found on the client while building a query or reading its result.
    /// </summary>
    public class QueryErrorMessage : ErrorMessage
    {
        public QueryErrorMessage(string message)
        {
            ErrorMessage = message;
        }

        public string ErrorMessage { get; }

        public override string ToString() => ErrorMessage;
    }
}
