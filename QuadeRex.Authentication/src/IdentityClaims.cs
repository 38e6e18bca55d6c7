using System;
using System.Text;
using System.Text.Json;

namespace QuadeRex.Authentication
{
    /// <summary>
    /// Reads the user's identity out of authentication data: the user name of credentials, the claims of a token.
    /// </summary>
    public static class IdentityClaims
    {
        // Claims naming the user, best first.
        private static readonly string[] __usernameClaims = { "preferred_username", "email", "sub" };

        /// <summary>Returns the user name, or null when the data names no user.</summary>
        public static string ExtractUsername(this AuthData authData)
        {
            switch (authData)
            {
                case SecureCredentials credentials:
                    return credentials.Username;
                case BearerToken token when token.IsValid:
                    return ExtractUsername(token.GetUnsecureTokenString());
                default:
                    return null;
            }
        }

        private static string ExtractUsername(string jwt)
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using (var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))))
                {
                    foreach (var claim in __usernameClaims)
                    {
                        if (document.RootElement.TryGetProperty(claim, out var value) && value.ValueKind == JsonValueKind.String)
                        {
                            return value.GetString();
                        }
                    }
                }
            }
            catch (FormatException)
            {
            }
            catch (JsonException)
            {
            }
            return null;
        }
    }
}
