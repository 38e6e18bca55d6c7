/*
 * Logger that writes every formatted message to System.Diagnostics.Trace. Error and Warning go to
 * their own Trace calls, and every other level goes to TraceInformation. Scopes do nothing, and
 * every level is reported as enabled, so any filtering is left to the configured trace listeners.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace QuadeRex.Authentication.OidcClient
{
    public class TraceLogger : ILogger
    {
        private readonly string categoryName;

        /// <summary>
        /// Returned for every scope, so ending a scope has no effect.
        /// </summary>
        private class NoopDisposable : System.IDisposable
        {
            public void Dispose()
            {
            }
        }
        public TraceLogger(string categoryName)
        {
            this.categoryName = categoryName;
        }

        public System.IDisposable BeginScope<TState>(TState state)
        {
            return new NoopDisposable();
        }

        /// <summary>
        /// Always true, so the logging framework never skips building a message on this logger's
        /// account.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception exception, System.Func<TState, System.Exception, string> formatter)
        {
            // With no formatter, the entry is dropped. An exception appears in the output only if
            // the formatter includes it.
            if (formatter != null)
            {
                var message = formatter(state, exception);
                switch (logLevel)
                {
                    case LogLevel.Error:
                        Trace.TraceError(message);
                        break;
                    case LogLevel.Warning:
                        Trace.TraceWarning(message);
                        break;
                    case LogLevel.Information:
                        Trace.TraceInformation(message);
                        break;
                    // Critical, Debug, Trace and None all end up as information-level trace
                    // output.
                    default:
                        Trace.TraceInformation(message);
                        break;
                }
            }
        }
    }
}
