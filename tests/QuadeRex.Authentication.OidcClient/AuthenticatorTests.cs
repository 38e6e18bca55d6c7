using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Jwk;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using QuadeRex.Authentication.OidcClient;
using Xunit;

namespace Storm.Tests.OidcClient
{
    public class AuthenticatorTests
    {
        private sealed class RecordingBrowser : IBrowser
        {
            public string StartUrl { get; private set; }

            public Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
            {
                StartUrl = options.StartUrl;
                return Task.FromResult(new BrowserResult { ResultType = BrowserResultType.UserCancel });
            }
        }

        // Stands in for the system browser: listens on the loopback as it does and makes the provider's redirect with the given query.
        private sealed class RedirectingBrowser : IBrowser
        {
            private readonly string _query;

            public RedirectingBrowser(string query) => _query = query;

            public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
            {
                using var listener = new LoopbackHttpListener(new SystemBrowser().Port, null);
                using (var http = new HttpClient())
                    await http.GetAsync(listener.Url + "?" + _query);
                return new BrowserResult { ResultType = BrowserResultType.Success, Response = await listener.WaitForCallbackAsync() };
            }
        }

        private static OidcConfiguration Configuration(params (string Key, string Value)[] pairs) =>
            new OidcConfiguration(pairs.Select(p => new KeyValuePair<string, string>(p.Key, p.Value)));

        // The options the authenticator made; the provider's endpoints are given here so that no discovery is fetched.
        private static OidcClientOptions OptionsOf(Authenticator authenticator)
        {
            var client = typeof(Authenticator).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(authenticator);
            var options = (OidcClientOptions)typeof(OidcClientBase).GetField("_options", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            options.ProviderInformation = new ProviderInformation
            {
                IssuerName = options.Authority,
                KeySet = new JsonWebKeySet(),
                AuthorizeEndpoint = options.Authority + "/authorize",
                TokenEndpoint = options.Authority + "/oauth/token",
            };
            return options;
        }

        private static Dictionary<string, string> Query(string url) =>
            new Uri(url).Query.TrimStart('?').Split('&')
                .Select(p => p.Split('='))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));

        [Fact]
        public async Task Auth0LoginRequestAsksForOfflineAccessOnTheGivenConnection()
        {
            var browser = new RecordingBrowser();
            var authenticator = new Authenticator(Configuration(
                (KnownKeys.SSOAuthority, " login.vendor.example "),
                (KnownKeys.SSOClientId, "storm"),
                (KnownKeys.SSOClientId_Auth0, "storm-auth0"),
                (KnownKeys.SSOProvider, "Auth0"),
                (KnownKeys.IdpHint, "corp"),
                (KnownKeys.LoginHint, "alice@corp.example")), browser);
            var options = OptionsOf(authenticator);

            var result = await authenticator.Login(CancellationToken.None);

            Assert.Equal("https://login.vendor.example", options.Authority);
            Assert.True(result.IsError);
            Assert.StartsWith("https://login.vendor.example/authorize?", browser.StartUrl);
            var query = Query(browser.StartUrl);
            Assert.Equal("storm-auth0", query["client_id"]);
            Assert.Equal("openid profile email offline_access", query["scope"]);
            Assert.Equal("http://127.0.0.1:3000", query["redirect_uri"]);
            Assert.Equal("https://api.vendor.example", query["audience"]);
            Assert.Equal("corp", query["connection"]);
            Assert.Equal("alice@corp.example", query["login_hint"]);
            Assert.False(query.ContainsKey("kc_idp_hint"));
        }

        [Fact]
        public async Task OtherProvidersGetTheIdpHintAsKeycloakHint()
        {
            var browser = new RecordingBrowser();
            var authenticator = new Authenticator(Configuration(
                (KnownKeys.SSOAuthority, "https://id.vendor.example/realms/storm"),
                (KnownKeys.SSOClientId, "storm"),
                (KnownKeys.SSOClientId_Auth0, "storm-auth0"),
                (KnownKeys.SSOProvider, "keycloak"),
                (KnownKeys.IdpHint, "corp")), browser);
            OptionsOf(authenticator);

            await authenticator.Login(CancellationToken.None);

            var query = Query(browser.StartUrl);
            Assert.StartsWith("https://id.vendor.example/realms/storm/authorize?", browser.StartUrl);
            Assert.Equal("storm", query["client_id"]);
            Assert.Equal("openid profile email", query["scope"]);
            Assert.Equal("corp", query["kc_idp_hint"]);
            Assert.False(query.ContainsKey("connection"));
            Assert.False(query.ContainsKey("login_hint"));
        }

        [Fact]
        public async Task TheProvidersRefusalReachesTheLoginWithItsWholeDescription()
        {
            var authenticator = new Authenticator(Configuration(
                (KnownKeys.SSOAuthority, "https://id.vendor.example/realms/storm"),
                (KnownKeys.SSOClientId, "storm"),
                (KnownKeys.SSOProvider, "keycloak")),
                new RedirectingBrowser("error=access_denied&error_description=Access%20denied%3A%20role%3Dtrader%20%26%20desk%3Denergy"));
            OptionsOf(authenticator);

            var result = await authenticator.Login(CancellationToken.None);

            Assert.Equal("access_denied", result.Error);
            Assert.Equal("Access denied: role=trader & desk=energy", result.ErrorDescription);
        }

        [Fact]
        public async Task ALoopbackListenerStoppedBeforeAnyCallbackEndsQuietly()
        {
            SynchronizationContext.SetSynchronizationContext(null); // as off the test runner: what the listener leaves unhandled ends the process
            var listener = new LoopbackHttpListener(new SystemBrowser().Port, null);

            listener.Dispose();
            await Task.Delay(1000);
        }
    }
}
