using System.Net;

namespace QuadeRex.Authentication
{
    public static class AuthDataHelper
    {
        /// <summary>Whether the data is present and valid.</summary>
        public static bool IsValidAuthData(this AuthData authData)
        {
            return authData != null && authData.IsValid;
        }

        /// <summary>Whether both hold the same user name and password, or the same token.</summary>
        public static bool Equals(AuthData x, AuthData y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x is SecureCredentials xCredentials && y is SecureCredentials yCredentials)
            {
                return SecureCredentials.Equals(xCredentials, yCredentials);
            }
            if (x is BearerToken xToken && y is BearerToken yToken && xToken.IsValid && yToken.IsValid)
            {
                return string.Equals(xToken.GetUnsecureTokenString(), yToken.GetUnsecureTokenString(), System.StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>Sets up the authentication of the request; invalid data is refused.</summary>
        public static void ConfigureHttpRequestAuthentication(AuthData authData, HttpWebRequest request)
        {
            authData.ConfigureHttpRequestAuthentication(request, true);
        }
    }
}
