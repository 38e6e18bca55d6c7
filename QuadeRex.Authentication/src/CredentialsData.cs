namespace QuadeRex.Authentication
{
    /// <summary>
    /// The credentials of a session: the user, the authentication data (if any) and what is saved of them.
    /// </summary>
    public sealed class CredentialsData
    {
        public CredentialsData(AuthData authData)
            : this(authData.ExtractUsername(), authData?.Copy(), PasswordSaveMethod.None)
        {
        }

        internal CredentialsData(string username, AuthData authData, PasswordSaveMethod saveMethod)
        {
            Username = username;
            AuthData = authData;
            SaveMethod = saveMethod;
        }

        public string Username { get; }

        /// <summary>The authentication data, null when only the user name is known.</summary>
        public AuthData AuthData { get; }

        public PasswordSaveMethod SaveMethod { get; }

        public override string ToString()
        {
            return Username ?? string.Empty;
        }
    }
}
