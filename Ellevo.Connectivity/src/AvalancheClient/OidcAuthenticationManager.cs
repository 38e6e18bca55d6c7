using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Checks with the server that a user can be signed in as, before the connection impersonates the user.
    /// </summary>
    public static class OidcAuthenticationManager
    {
        /// <summary>
        /// Authenticates the connection as <paramref name="user"/>: "Authenticated." when the server accepts the user,
        /// else the reason it gives.
        /// </summary>
        public static Task<string> CheckValidity(IAvalancheConnection connection, string user)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var response = AvalancheQueries.Authenticate(connection).Blocking.WithTags(KnownTags.ImpersonatedLogin(user)).Select())
                    {
                        using (var document = JsonDocument.Parse(response.GetResult()))
                        {
                            return IsAuthenticated(document.RootElement) ? "Authenticated." : $"User \"{user}\" could not be authenticated.";
                        }
                    }
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            });
        }

        private static bool IsAuthenticated(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    return element.EnumerateObject().Any(p => p.NameEquals("authenticated") ? p.Value.ValueKind == JsonValueKind.True : IsAuthenticated(p.Value));
                case JsonValueKind.Array:
                    return element.EnumerateArray().Any(IsAuthenticated);
                default:
                    return false;
            }
        }
    }
}
