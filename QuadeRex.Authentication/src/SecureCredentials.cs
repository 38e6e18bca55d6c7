using System;
using System.Net;
using System.Security;

namespace QuadeRex.Authentication
{
    /// <summary>
    /// A user name and a password, the password kept in a read-only <see cref="SecureString"/>.
    /// </summary>
    public sealed class SecureCredentials : AuthData
    {
        private SecureString _password;

        private SecureCredentials(string username, SecureString password)
        {
            Username = username;
            _password = password;
            _password.MakeReadOnly();
        }

        public string Username { get; }

        public override bool IsValid
        {
            get
            {
                var password = _password;
                return !string.IsNullOrWhiteSpace(Username) && password != null && password.Length > 0;
            }
        }

        /// <summary>Makes credentials, or returns null when the user name is empty or the password is null.</summary>
        public static SecureCredentials TryMake(string username, string password)
        {
            if (password == null)
            {
                return null;
            }
            using (var securePassword = SecureCredentialsHelpers.ToSecureString(password))
            {
                return TryMake(username, securePassword);
            }
        }

        /// <summary>Makes credentials holding a copy of the password, or returns null when the user name is empty or the password is null.</summary>
        public static SecureCredentials TryMake(string username, SecureString password)
        {
            if (string.IsNullOrWhiteSpace(username) || password == null)
            {
                return null;
            }
            return new SecureCredentials(username, password.Copy());
        }

        public static bool AreCredentialsValid(SecureCredentials credentials)
        {
            return credentials != null && credentials.IsValid;
        }

        public static bool Equals(SecureCredentials x, SecureCredentials y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null || !string.Equals(x.Username, y.Username, StringComparison.Ordinal))
            {
                return false;
            }
            return SecureCredentialsHelpers.AreEqual(x._password, y._password);
        }

        /// <summary>Returns a copy of the password, which the caller disposes.</summary>
        public SecureString GetPassword()
        {
            var password = _password ?? throw new ObjectDisposedException(nameof(SecureCredentials));
            return password.Copy();
        }

        public SecureCredentials ReplacePassword(string password)
        {
            return TryMake(Username, password);
        }

        public SecureCredentials ReplacePassword(SecureString password)
        {
            return TryMake(Username, password);
        }

        public override AuthData Copy()
        {
            var password = _password;
            return password == null ? null : new SecureCredentials(Username, password.Copy());
        }

        public override void Dispose()
        {
            _password?.Dispose();
            _password = null;
        }

        protected override void ConfigureRequest(HttpWebRequest request)
        {
            var cache = new CredentialCache();
            cache.Add(request.RequestUri, "Basic", new NetworkCredential(Username, _password));
            request.Credentials = cache;
        }

        public override string ToString()
        {
            return Username ?? string.Empty;
        }
    }
}
