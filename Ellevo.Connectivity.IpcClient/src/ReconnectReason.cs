namespace QuadeRex
{
    /// <summary>
    /// Why the server connection (re)connected or dropped; handed to its listeners.
    /// </summary>
    public enum ReconnectReason
    {
        /// <summary>First connection, or a query that connects afresh.</summary>
        Initial = 0,
        /// <summary>The link to the server was lost (read error, missed heartbeats, session end).</summary>
        ConnectionLost,
        /// <summary>New credentials were set.</summary>
        CredentialsChanged,
        /// <summary>Another set of servers, environment or impersonated login was set.</summary>
        ServerChanged,
        /// <summary>The connection was closed by its owner.</summary>
        Closed
    }
}
