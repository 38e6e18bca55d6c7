namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    public enum AvalancheStructuredResponseStatus
    {
        Success,
        GeneralError,
        CredentialsError,
        ProtocolError,
        Timeout,
        Cancelled
    }
}
