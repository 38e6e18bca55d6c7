namespace Ellevo.Data
{
    /// <summary>
    /// Authentication token provider facet
    /// </summary>
    public interface AuthTokenProviderFacet : MarketConnection
    {
        /// <summary>
        /// Gets the authentication token.
        /// </summary>
        SynchronizedResult<string> GetAuthenticationToken();

        /// <summary>
        /// Gets the public key.
        /// </summary>
        SynchronizedResult<string> GetPublicKey();
    }
}
