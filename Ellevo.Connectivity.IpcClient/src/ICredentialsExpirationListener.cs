namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A listener that also runs while the password has expired (the login succeeded with the expiry
    /// flag): only the change-password request goes through then.
    /// </summary>
    public interface ICredentialsExpirationListener
    {
        void OnCredentialsExpired(AsyncServerConnectionInstance connectionInstance);
    }
}
