using System.Security;
using System.Text;

namespace QuadeRex.Authentication
{
    /// <summary>
    /// Encoding of the user name and password fields that the server's login request (and the news content links) carry:
    /// the UTF-8 bytes of the value, written as lowercase hexadecimal digits, so that no quote or separator of the request is needed.
    /// </summary>
    public static class UsernameAndPassword
    {
        public static string Obfuscate(string value)
        {
            if (value == null)
            {
                return null;
            }
            var bytes = Encoding.UTF8.GetBytes(value);
            var result = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                result.Append(b.ToString("x2"));
            }
            return result.ToString();
        }

        public static string Obfuscate(SecureString value)
        {
            return Obfuscate(SecureCredentialsHelpers.ToUnsecureString(value));
        }
    }
}
