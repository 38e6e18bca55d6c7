using System;
using System.Net;

namespace QuadeRex.Authentication
{
    /// <summary>
    /// Authentication data of a user: <see cref="SecureCredentials"/> (user name and password) or a <see cref="BearerToken"/>.
    /// </summary>
    /// <remarks>
    /// Holders own their instance: <see cref="Copy"/> hands out an independent one, <see cref="Dispose"/> clears the secret.
    /// </remarks>
    public abstract class AuthData : IDisposable
    {
        /// <summary>Whether the data can be used to authenticate (not empty and not disposed).</summary>
        public abstract bool IsValid { get; }

        public abstract AuthData Copy();

        public abstract void Dispose();

        /// <summary>Name of the connection group that keeps this user's HTTP connections apart from other users'.</summary>
        public virtual string GetConnectionGroupName()
        {
            return this.ExtractUsername();
        }

        /// <summary>
        /// Sets up the authentication of an HTTP request: basic credentials for a user name and password,
        /// an Authorization header for a bearer token.
        /// </summary>
        /// <param name="request">The request to authenticate.</param>
        /// <param name="requireValid">
        /// Whether invalid data is refused with an exception; otherwise the request is left without authentication.
        /// </param>
        public void ConfigureHttpRequestAuthentication(HttpWebRequest request, bool requireValid)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (!IsValid)
            {
                if (requireValid)
                {
                    throw new InvalidOperationException("Invalid authentication data.");
                }
                return;
            }
            ConfigureRequest(request);
        }

        protected abstract void ConfigureRequest(HttpWebRequest request);
    }
}
