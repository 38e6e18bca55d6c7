using QuadeRex.Authentication;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides auth data.
    /// </summary>
    public interface CredentialsProviderFacet : MarketConnection
    {
        /// <summary>
        /// Credentials object.
        /// </summary>
        /// <returns></returns>
        AuthData GetAuthData();
    }
}
