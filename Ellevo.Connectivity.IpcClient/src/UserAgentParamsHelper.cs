/*
 * Supplies the agent parameters string. It is the caller's value when that is non-empty, and
 * otherwise a default built once at type initialisation from the local user, machine, OS, runtime
 * and time zone as semicolon-separated Key=Value pairs.
 */
using System;
using System.Text;

namespace Ellevo.Connectivity.IpcClient
{
    public static class UserAgentParamsHelper
    {
        public static string DefaultUserAgentParams { get; } = GetDefaultUserAgentParams();

        internal static string EnsureUserAgentParams(string userProvidedValue)
        {
            return string.IsNullOrEmpty(userProvidedValue) ? DefaultUserAgentParams : userProvidedValue;
        }

        private static string GetDefaultUserAgentParams()
        {
            // The result has the form "User=<name>;Machine=<host>;...;x64=True;CPU#=8;...". Bools
            // and numbers use their ToString forms, and a missing installed framework version is
            // written as n/a.
            return new StringBuilder()
                .Append("User=").Append(Environment.UserName)
                .Append(";Machine=").Append(Environment.MachineName)
                .Append(";OS=").Append(Environment.OSVersion)
                .Append(";x64=").Append(Environment.Is64BitOperatingSystem)
                .Append(";CPU#=").Append(Environment.ProcessorCount)
                .Append(";Domain=").Append(Environment.UserDomainName)
                .Append(";.NET_Runtime=").Append(Environment.Version)
                .Append(";.NET_Installed=").Append(FrameworkVersionInfo.GetInstalledVersion() ?? "n/a")
                .Append(";TimeZone=").Append(GetTimeZoneInfo())
                .ToString();

            static string GetTimeZoneInfo()
            {
                var tzInfo = TimeZoneInfo.Local;

                // If TimeZoneInfo.ToString throws, the serialized form is used instead, so a
                // failure there does not abort building the default.
                try
                {
                    return tzInfo.ToString();
                }
                catch
                {
                    return tzInfo.ToSerializedString();
                }
            }
        }
    }
}
