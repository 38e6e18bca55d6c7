/*
 * Supplies the user agent used in the login condition. It is the caller's value when that is
 * non-empty, and otherwise a default computed once from a fixed prefix and this assembly's
 * version.
 */
namespace Ellevo.Connectivity.IpcClient
{
    internal static class UserAgentHelpers
    {
        private const string __userAgentPrefix = "Ellevo.Connectivity.IpcClient .NET SDK";

        public static string DefaultUserAgent { get; } = GetDefaultUserAgent();

        public static string EnsureUserAgent(string userProvidedValue)
        {
            return string.IsNullOrEmpty(userProvidedValue) ? DefaultUserAgent : userProvidedValue;
        }

        private static string GetDefaultUserAgent()
        {
            string publishVersion = typeof(UserAgentHelpers).Assembly.GetName().Version.ToString();
            return $"{ __userAgentPrefix }/{ publishVersion }";
        }
    }
}
