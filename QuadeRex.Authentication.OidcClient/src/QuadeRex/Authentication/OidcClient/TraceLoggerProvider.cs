/*
 * Supplies a new TraceLogger for each requested category; Authenticator registers it with its
 * logger factory.
 */
using Microsoft.Extensions.Logging;

namespace QuadeRex.Authentication.OidcClient
{
    public class TraceLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new TraceLogger(categoryName);
        }

        /// <summary>
        /// Nothing to release, since the loggers hold no resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
