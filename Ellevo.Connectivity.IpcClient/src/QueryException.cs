/*
 * Defines this client's exception types: QueryException carries an integer error code beside its
 * message, and InternalException can wrap an inner exception. All constructors are internal, so
 * only this assembly can raise them.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    public class QueryException : ApplicationException
    {
        internal QueryException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class InternalException : ApplicationException
    {
        internal InternalException(string message) : base(message)
        {
        }

        internal InternalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
