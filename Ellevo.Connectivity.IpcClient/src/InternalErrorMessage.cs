using System;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// An unexpected failure inside the client.
    /// </summary>
    public class InternalErrorMessage : ErrorMessage
    {
        public InternalErrorMessage()
            : this("Internal error.")
        {
        }

        public InternalErrorMessage(string message)
        {
            Message = message;
        }

        public InternalErrorMessage(Exception exception)
            : this(exception?.Message ?? "Internal error.")
        {
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }

        public override string ToString() => Message;
    }
}
