using System;
using System.Net;
using System.Security;

namespace QuadeRex.Authentication
{
    /// <summary>
    /// An access token (from the identity provider's sign-in) sent as "Authorization: Bearer".
    /// </summary>
    public sealed class BearerToken : AuthData
    {
        private SecureString _token;

        public BearerToken(string token)
            : this(token == null ? null : SecureCredentialsHelpers.ToSecureString(token))
        {
        }

        private BearerToken(SecureString token)
        {
            _token = token;
            _token?.MakeReadOnly();
        }

        public override bool IsValid
        {
            get
            {
                var token = _token;
                return token != null && token.Length > 0;
            }
        }

        public string GetUnsecureTokenString()
        {
            var token = _token ?? throw new ObjectDisposedException(nameof(BearerToken));
            return SecureCredentialsHelpers.ToUnsecureString(token);
        }

        public override AuthData Copy()
        {
            return new BearerToken(_token?.Copy());
        }

        public override void Dispose()
        {
            _token?.Dispose();
            _token = null;
        }

        protected override void ConfigureRequest(HttpWebRequest request)
        {
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + GetUnsecureTokenString();
        }
    }
}
