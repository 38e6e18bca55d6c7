using System;
using System.Runtime.InteropServices;
using System.Security;

namespace QuadeRex.Authentication
{
    public static class SecureCredentialsHelpers
    {
        /// <summary>
        /// Returns the user name and password encoded by <see cref="UsernameAndPassword.Obfuscate(string)"/>,
        /// or two nulls when the data holds no valid user name and password.
        /// </summary>
        public static Tuple<string, string> TryObfuscateCredentials(AuthData authData)
        {
            if (authData is SecureCredentials credentials && credentials.IsValid)
            {
                using (var password = credentials.GetPassword())
                {
                    return Tuple.Create(UsernameAndPassword.Obfuscate(credentials.Username), UsernameAndPassword.Obfuscate(password));
                }
            }
            return Tuple.Create<string, string>(null, null);
        }

        internal static SecureString ToSecureString(string value)
        {
            var result = new SecureString();
            foreach (var c in value)
            {
                result.AppendChar(c);
            }
            result.MakeReadOnly();
            return result;
        }

        internal static string ToUnsecureString(SecureString value)
        {
            if (value == null)
            {
                return null;
            }
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr, value.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        internal static bool AreEqual(SecureString x, SecureString y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }
            return x.Length == y.Length && string.Equals(ToUnsecureString(x), ToUnsecureString(y), StringComparison.Ordinal);
        }
    }
}
