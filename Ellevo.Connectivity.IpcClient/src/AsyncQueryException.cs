/*
 * Carries a structured ErrorMessage alongside the usual exception text, which is that message's
 * ToString(). The parameterless form falls back to an InternalErrorMessage, and the other
 * constructors reject a null message.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    public class AsyncQueryException : Exception
    {
        public ErrorMessage ErrorMessage { get; }

        public AsyncQueryException() : base("Internal error.")
        {
            ErrorMessage = new InternalErrorMessage();
        }

        public AsyncQueryException(ErrorMessage errorMessage) : base(errorMessage?.ToString())
        {
            ErrorMessage = errorMessage ?? throw new ArgumentNullException(nameof(errorMessage));
        }

        protected AsyncQueryException(ErrorMessage errorMessage, Exception innerException) : base(errorMessage?.ToString(), innerException)
        {
            ErrorMessage = errorMessage ?? throw new ArgumentNullException(nameof(errorMessage));
        }
    }
}
