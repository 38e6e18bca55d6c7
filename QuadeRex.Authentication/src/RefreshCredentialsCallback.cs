using System.Threading.Tasks;

namespace QuadeRex.Authentication
{
    /// <summary>
    /// Asks for new authentication data, e.g. a refreshed access token after the server refused the old one.
    /// </summary>
    public delegate Task<AuthData> RefreshCredentialsCallback();
}
