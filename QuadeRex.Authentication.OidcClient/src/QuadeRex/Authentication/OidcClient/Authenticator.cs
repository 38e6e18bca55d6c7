/*
 * Wraps an OIDC client for interactive login, token refresh and logout, built from an
 * OidcConfiguration. The constructor normalises the authority to https and, when no browser is
 * supplied, creates a SystemBrowser on the first free port from 3000 to 3009 and uses that port
 * for the redirect and post-logout URIs. Login then adds per-request parameters (audience, login
 * hint and a provider-specific identity-provider hint). The static constructor registers a
 * process-wide assembly resolver that maps several dependency names to the assemblies this code
 * was built against.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Logging;
using QuadeRex.Authentication.OidcClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeRex.Authentication.OidcClient
{
    public class Authenticator
    {
        private readonly OidcClientBase client;
        private readonly string audience;
        private readonly string idpHint;
        private readonly string loginHint;
        private readonly string ssoProvider;

        /// <summary>
        /// Runs once, before the first Authenticator is created or a static member is used. The
        /// handler stays attached to the current AppDomain for the life of the process.
        /// </summary>
        static Authenticator()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Matches only on the simple assembly name; version, culture and public key in args.Name
        /// are ignored, so any requested version of a listed library gets the copy this code
        /// references. Unlisted names return null, which leaves the load to other handlers or fails
        /// it.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            // returned the assembly packaged with the plugin
            switch (name.Name)
            {
                case "Microsoft.IdentityModel.Logging":
                    return typeof(Microsoft.IdentityModel.Logging.IdentityModelEventSource).Assembly;
                case "System.Text.Json":
                    return typeof(System.Text.Json.JsonDocument).Assembly;
                case "Microsoft.Bcl.AsyncInterfaces":
                    return typeof(System.IAsyncDisposable).Assembly;
                case "System.IdentityModel.Tokens.Jwt":
                    return typeof(System.IdentityModel.Tokens.Jwt.JwtSecurityToken).Assembly;
                case "Microsoft.IdentityModel.Tokens":
                    return typeof(Microsoft.IdentityModel.Tokens.Base64UrlEncoder).Assembly;
                case "Microsoft.Extensions.Logging":
                    return typeof(Microsoft.Extensions.Logging.FilterLoggingBuilderExtensions).Assembly;
                case "Microsoft.Extensions.Logging.Abstractions":
                    return typeof(Microsoft.Extensions.Logging.Abstractions.NullLogger).Assembly;
                case "System.Memory":
                    return typeof(System.Memory<object>).Assembly;
                case "System.Runtime.CompilerServices.Unsafe":
                    return typeof(System.Runtime.CompilerServices.Unsafe).Assembly;
                case "System.Threading.Tasks.Extensions":
                    return typeof(System.Threading.Tasks.ValueTask<int>).Assembly;
                case "System.Buffers":
                    return typeof(System.Buffers.BuffersExtensions).Assembly;
            }
            return null;
        }

        public Authenticator(
            OidcConfiguration oidcConfiguration,
            IBrowser browser = default(IBrowser))
        {
            // Authority must be non-null here, because Trim would throw on null.
            // OidcConfiguration.IsValid checks this.
            string authority = oidcConfiguration.Authority;
            authority = authority.Trim();
            if (!authority.StartsWith("https://")) authority = "https://" + authority;

            // Ten ports, 3000 through 3009 inclusive.
            int[] portRange = Enumerable.Range(3000, 10).ToArray();
            string redirect_uri = "http://127.0.0.1:3000";
            try
            {
                if (browser is null)
                {
                    // SystemBrowser takes the first port in the range with no active TCP listener
                    // and throws if all ten are busy. The redirect URI is rebuilt with that port
                    // so the provider sends the browser back to where the loopback listener will
                    // run.
                    browser = new SystemBrowser(portRange);
                    redirect_uri = string.Format($"http://127.0.0.1:{((SystemBrowser)browser).Port}");
                }
            }
            catch
            {
                throw;
            }

            // The same loopback URI serves as both the login redirect and the post-logout
            // redirect. Client-library log output goes to System.Diagnostics.Trace through
            // TraceLoggerProvider.
            var options = new OidcClientOptions()
                    {
                        Authority = authority,
                        ClientId = oidcConfiguration.ClientID,
                        Scope = "openid profile email",
                        Browser = browser,
                        RedirectUri = redirect_uri,
                        PostLogoutRedirectUri = redirect_uri,
                        LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => { builder.AddProvider(new TraceLoggerProvider()); }),
                    };
            // Provider must be non-null here. The standard offline_access scope asks the provider
            // for a refresh token, which Refresh needs later.
            if (oidcConfiguration.Provider.Equals(OidcConstants.Auth0Provider, System.StringComparison.OrdinalIgnoreCase))
                options.Scope += " offline_access";

            client = new OidcClientBase(options, oidcConfiguration.Provider);
            audience = oidcConfiguration.Audience;
            idpHint = oidcConfiguration.IdpHint;
            loginHint = oidcConfiguration.LoginHint;
            ssoProvider = oidcConfiguration.Provider;
        }

        public Task<LoginResult> Login(CancellationToken cancellationToken)
        {
            var param = new Dictionary<string, string> { { "audience", audience } };
            // A blank or whitespace login hint is left out entirely rather than sent empty.
            if (!string.IsNullOrWhiteSpace(loginHint))
                param["login_hint"] = loginHint;

            // A hint equal to OidcConstants.IxdeviaIdpHint in any letter case is never forwarded,
            // so login goes to the provider's own login page.
            if (idpHint != null &&
               !idpHint.Equals(OidcConstants.IxdeviaIdpHint, System.StringComparison.OrdinalIgnoreCase))
            {
                // The parameter name depends on the provider: "connection" for Auth0,
                // "kc_idp_hint" for every other provider.
                if (string.Equals(ssoProvider, OidcConstants.Auth0Provider, System.StringComparison.OrdinalIgnoreCase))
                    param["connection"] = idpHint;
                else
                    param["kc_idp_hint"] = idpHint;
            }

            return client.LoginAsync(param, cancellationToken);
        }
        /// <summary>
        /// The audience is passed as an anonymous object, so the refresh request carries the same
        /// audience that Login sent.
        /// </summary>
        public Task<RefreshTokenResult> Refresh(string refreshToken, CancellationToken cancellationToken)
        {
            return client.RefreshTokenAsync(refreshToken, new { audience }, cancellationToken);
        }

        public Task<BrowserResultType> Logout()
        {
            return client.LogoutAsync(false);
        }
    }
}
