/*
 * Configuration key names that OidcConfiguration.SetFrom matches, ignoring case, against incoming
 * key/value pairs.
 */
namespace QuadeRex.Authentication.OidcClient
{
    public static class KnownKeys
    {
        public const string SSOAuthority = "OidcAuthority";
        public const string SSOClientId = "ClientId";
        /// <summary>
        /// Used as the client id only when the provider is Auth0, falling back to ClientId if
        /// absent.
        /// </summary>
        public const string SSOClientId_Auth0 = "ClientId_Auth0";
        public const string SSOProvider = "SsoProvider";
        public const string SSOClientSecret = "ClientSecret";
        public const string IdpHint = "IdpHint";
        public const string LoginHint = "LoginHint";
        /// <summary>
        /// Despite the Auth0 prefix, SetFrom applies this key to Audience for every provider.
        /// </summary>
        public const string Audience = "Auth0_Audience";
    }
}
