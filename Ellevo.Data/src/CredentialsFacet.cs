using System;
using System.Security;
using System.Collections.Generic;
using System.Security.Claims;
using QuadeRex.Authentication;

namespace Ellevo.Data
{
    /// <summary>
    /// Credentials facet.
    /// </summary>
    public interface CredentialsFacet : CredentialsProviderFacet, ChangePasswordFacet, AuthTokenProviderFacet, IdentityProviderFacet
    {
        /// <summary>
        /// This method is insecure. Use <see cref="SetAuthData"/> method instead.
        /// </summary>
        [Obsolete("This method is insecure. Use SetAuthData method instead.")]
        void SetCredentials(string service, string username, string password);

        /// <summary>
        /// Sets SecureCredentials for specified service (context).
        /// </summary>
        /// <param name="service">service (context) for which the credentials are to be set.</param>
        /// <param name="secureCredentials">credentials</param>
        [Obsolete("This method is obsolete. Use SetAuthData method instead.")]
        void SetCredentials(string service, SecureCredentials secureCredentials);

        /// <summary>
        /// Sets SecureCredentials for specified service (context). 
        /// </summary>
        /// <param name="service">service (context) for which the credentials are to be set.</param>
        /// <param name="authData">credentials</param>
        void SetAuthData(string service, AuthData authData);

        /// <summary>
        /// Sets identity claims for JWT token. The calling application needs to make sure that all required claims are set.
        /// </summary>
        /// <param name="identityClaims"></param>
        void SetIdentityClaims(IEnumerable<Claim> identityClaims);
        
        /// <summary>
        /// Triggered when connection needs credentials that had not been provided.
        /// Will trigger only if IsInteractive == true. Otherwise the event will not trigger and connection will fail.
        /// </summary>
        event Action<string, string> CredentialsNeeded;

        /// <summary>
        /// Triggered when credentials needed by subscription had been set. Could potentially help simplify authentication logic. Otherwise is not needed.
        /// </summary>
        event Action<string> CredentialsSet;

        /// <summary>
        /// Triggered when corporate password expires.
        /// </summary>
        event PasswordExpiredEventHandler PasswordExpired;

        /// <summary>
        /// Triggered when jwt access token is refreshed
        /// </summary>
        event AccessTokenRefreshedEventHandler AccessTokenRefreshed;
    }
}
