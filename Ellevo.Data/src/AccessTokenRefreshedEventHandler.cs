using QuadeRex.Authentication;

namespace Ellevo.Data
{
    /// <summary>
    /// Event handler for access token refresh event.
    /// </summary>
    /// <param name="authData"></param>
    public delegate void AccessTokenRefreshedEventHandler(AuthData authData);
}
