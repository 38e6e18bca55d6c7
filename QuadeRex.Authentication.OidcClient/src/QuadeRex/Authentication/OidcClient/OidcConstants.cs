/*
 * Provider name and built-in identity-provider hint values that OidcConfiguration and
 * Authenticator compare configuration against.
 */
namespace QuadeRex.Authentication.OidcClient
{
    public static class OidcConstants
    {
        public const string Auth0Provider = "auth0";
        public const string IxdeviaIdpHint = "redhat";
        public const string TorririxIdpHint = "torririx";
    }
}
