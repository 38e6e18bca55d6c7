/*
 * Wraps an ErrorMessage in an exception whose message is its ToString() text, and keeps the object
 * itself in a readonly field for callers to inspect.
 */
using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    public class AvalancheException : Exception
    {
        public readonly ErrorMessage ErrorMessage;

        public AvalancheException(ErrorMessage errorMessage, Exception innerException = null)
            : base(errorMessage.ToString(), innerException) { this.ErrorMessage = errorMessage; }
    }
}
