namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// An error found on the client while building a query or reading its result.
    /// </summary>
    public class QueryErrorMessage : ErrorMessage
    {
        public QueryErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString() => Message;
    }
}
