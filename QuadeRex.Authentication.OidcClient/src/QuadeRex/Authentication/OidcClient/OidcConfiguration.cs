/*
 * Holds the OIDC settings that Authenticator reads. They come either from key/value pairs or from
 * a domain and client id. SetFrom matches each key against KnownKeys, ignoring case. A repeated
 * key keeps its last value, and unknown keys are ignored. After the loop, ClientID is chosen from
 * the stored client ids according to the provider.
 */
using System.Collections.Generic;

namespace QuadeRex.Authentication.OidcClient
{
    public class OidcConfiguration
    {
        private string? clientId;
        private string? clientId_Auth0;
        /// <summary>
        /// The audience stays at this default unless an Auth0_Audience pair overrides it, including
        /// for the two-argument constructor.
        /// </summary>
        private const string? __defaultAudience = "https://api.vendor.example";

        public string? Audience { get; private set; } = __defaultAudience;

        public OidcConfiguration(IEnumerable<KeyValuePair<string, string>> oidc_params)
        {
            SetFrom(oidc_params);
        }

        /// <summary>
        /// Provider stays null here, so IsValid is false until SetFrom supplies an SsoProvider
        /// pair.
        /// </summary>
        public OidcConfiguration(string? domain, string? clientID)
        {
            this.Authority = domain;
            this.ClientID = clientID;
        }

        /// <summary>
        /// A null argument changes nothing. Otherwise ClientID is always recomputed from the
        /// private clientId fields, which the two-argument constructor never sets. So on such an
        /// instance, pairs without a client id key reset ClientID to null.
        /// </summary>
        public void SetFrom(IEnumerable<KeyValuePair<string, string>>? oidc_params)
        {
            if (oidc_params is null) return;

            foreach (var pair in oidc_params)
            {
                if (KnownKeys.SSOAuthority.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    Authority = pair.Value;
                else if (KnownKeys.SSOClientId.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    clientId = pair.Value;
                else if (KnownKeys.SSOClientId_Auth0.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    clientId_Auth0 = pair.Value;
                else if (KnownKeys.SSOProvider.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    Provider = pair.Value;
                else if (KnownKeys.SSOClientSecret.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    ClientSecret = pair.Value;
                else if (KnownKeys.IdpHint.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    IdpHint = (pair.Value == OidcConstants.IxdeviaIdpHint || pair.Value == OidcConstants.TorririxIdpHint) ? null : pair.Value;
                else if (KnownKeys.LoginHint.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    LoginHint = pair.Value;
                else if (KnownKeys.Audience.Equals(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                    Audience = pair.Value;
            }

            // Provider is compared ignoring case. Example: provider "Auth0", ClientId "a" and
            // ClientId_Auth0 "b" give "b"; with only ClientId present, it gives "a". For other
            // providers, ClientId_Auth0 is ignored.
            if (Provider?.Equals(OidcConstants.Auth0Provider, System.StringComparison.OrdinalIgnoreCase) == true)
                ClientID = clientId_Auth0 ?? clientId;
            else
                ClientID = clientId;
        }

        /// <summary>
        /// ClientSecret, Audience and the hints are not required for validity.
        /// </summary>
        public bool IsValid => Authority is not null && ClientID is not null && Provider is not null;
        /// <summary>
        /// Example: "corp-sso" is federated; null, "" and either built-in hint in any case are not.
        /// Differently cased built-in hints survive SetFrom as non-null IdpHint but still count as
        /// not federated here.
        /// </summary>
        public static bool IsFederatedHint(string? idpHint) => !string.IsNullOrEmpty(idpHint) && !string.Equals(idpHint, OidcConstants.TorririxIdpHint, System.StringComparison.CurrentCultureIgnoreCase) && !string.Equals(idpHint, OidcConstants.IxdeviaIdpHint, System.StringComparison.CurrentCultureIgnoreCase);
        public bool IsFederated => IsFederatedHint(IdpHint);
        public string? Authority { get; private set; }
        public string? ClientID { get; private set; }
        public string? Provider { get; private set; }
        public string? IdpHint { get; private set; }
        /// <summary>
        /// The only property with a public setter, so LoginHint can be changed after construction.
        /// </summary>
        public string? LoginHint { get; set; }
        public string? ClientSecret { get; private set; }
    }
}
