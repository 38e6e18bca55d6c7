/*
 * Wraps an IdentityModel OidcClient for browser login, browser-driven logout and refresh-token
 * exchange. The inner client is built lazily from the constructor's options. The discovery
 * document is fetched on first logout and kept once a fetch succeeds. Logout builds the
 * end-session URL itself from the caller's values plus client_id and redirect_uri, then opens it
 * in the configured browser. Extra parameters for logout and refresh pass through
 * ObjectToDictionary.
 */
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeRex.Authentication.OidcClient
{
    public class OidcClientBase
    {
        OidcClientOptions _options;
        IdentityModel.OidcClient.OidcClient _oidcClient;
        IdentityModel.OidcClient.OidcClient OidcClient
        {
            get
            {
                // Created on first access and reused after that, so login, logout and refresh all
                // share one instance built from _options.
                if (_oidcClient == null) { _oidcClient = new IdentityModel.OidcClient.OidcClient(_options); }
                return _oidcClient;
            }
        }

        /// <summary>
        /// Null until a logout first needs the end-session endpoint, and reused by later logouts.
        /// </summary>
        OpenIdConnectConfiguration _openIdConnectConfiguration = null;
        readonly string _ssoprovider;

        public OidcClientBase(OidcClientOptions options, string ssoprovider)
        {
            this._options = options;
            this._ssoprovider = ssoprovider;
        }

        // The well-known configuration is read when the end-session URL is first needed, not when the client is made.
        private async Task<OpenIdConnectConfiguration> GetOpenIdConnectConfigurationAsync(CancellationToken cancellationToken)
        {
            if (_openIdConnectConfiguration == null)
            {
                var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    _options.Authority + "/.well-known/openid-configuration",
                    new OpenIdConnectConfigurationRetriever());
                var configuration = await configurationManager.GetConfigurationAsync(cancellationToken);

                // Only when discovery gives no end-session endpoint and the provider name matches
                // the Auth0 constant, ignoring case, is the endpoint set to Authority plus
                // "/v2/logout".
                if (configuration.EndSessionEndpoint == null &&
                    string.Equals(_ssoprovider, OidcConstants.Auth0Provider, StringComparison.CurrentCultureIgnoreCase))
                {
                    configuration.EndSessionEndpoint = _options.Authority + "/v2/logout";
                }
                // Stored only after a successful fetch, so a thrown fetch leaves the field null
                // and the next logout tries again.
                _openIdConnectConfiguration = configuration;
            }
            return _openIdConnectConfiguration;
        }

        public async Task<LoginResult> LoginAsync(Dictionary<string, string> parameters, CancellationToken cancellationToken = default)
        {
            var loginRequest = new LoginRequest()
            {
                FrontChannelExtraParameters = new Parameters(parameters),
            };

            var loginResult = await OidcClient.LoginAsync(loginRequest, cancellationToken);
            return loginResult;
        }

        public async Task<BrowserResultType> LogoutAsync(bool federated = false, object extraParameters = null, CancellationToken cancellationToken = default)
        {
            // Get Logout Url
            var parameters = ObjectToDictionary(extraParameters);
            // These overwrite any client_id or redirect_uri the caller passed. A caller's
            // Dictionary<string, string> is changed in place, because ObjectToDictionary returns
            // it unchanged.
            parameters["client_id"] = OidcClient.Options.ClientId;
            parameters["redirect_uri"] = OidcClient.Options.PostLogoutRedirectUri;
            var endSessionUrl = new RequestUrl((await GetOpenIdConnectConfigurationAsync(cancellationToken)).EndSessionEndpoint).Create(new Parameters(parameters));
            if (federated)
            {
                // Added as a bare flag with no value, after the query string has already been
                // encoded.
                endSessionUrl = endSessionUrl + "&federated";
            }

            // Show the log out URL in the browser
            var logoutRequest = new LogoutRequest();
            // Timeout and display mode come from the defaults of a new LogoutRequest. Only the
            // result type goes back to the caller.
            var browserOptions = new BrowserOptions(endSessionUrl, OidcClient.Options.PostLogoutRedirectUri ?? string.Empty)
            {
                Timeout = TimeSpan.FromSeconds(logoutRequest.BrowserTimeout),
                DisplayMode = logoutRequest.BrowserDisplayMode,
            };
            var result = await OidcClient.Options.Browser.InvokeAsync(browserOptions, cancellationToken);
            return result.ResultType;
        }

        public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, object extraParameters = null, CancellationToken cancellationToken = default)
        {
            var dictionary = ObjectToDictionary(extraParameters);

            // Extra values go on the back channel, in the token request body rather than a browser
            // URL.
            return OidcClient.RefreshTokenAsync(refreshToken, backChannelParameters: new Parameters(dictionary), cancellationToken: cancellationToken);
        }

        private Dictionary<string, string> ObjectToDictionary(object values)
        {
            // The same dictionary instance is returned, not a copy.
            if (values is Dictionary<string, string> dictionary) return dictionary;

            dictionary = new Dictionary<string, string>();
            if (values != null)
            {
                foreach (PropertyInfo prop in values.GetType().GetRuntimeProperties())
                {
                    // Values that are not strings become null and are dropped, so new { prompt =
                    // "login", max_age = 5 } yields only prompt.
                    var value = prop.GetValue(values) as string;
                    if (!string.IsNullOrEmpty(value)) dictionary.Add(prop.Name, value);
                }
            }

            return dictionary;
        }
    }
}
