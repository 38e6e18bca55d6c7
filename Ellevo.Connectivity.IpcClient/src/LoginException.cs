using System;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The server refused the login a query waited for.
    /// </summary>
    public class LoginException : Exception
    {
        public LoginException()
            : base("Login failed.")
        {
        }

        public LoginException(int errorCode, string message)
            : base(string.IsNullOrEmpty(message) ? "Login failed." : message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
