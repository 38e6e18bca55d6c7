/*
 * Builds a comma-separated name=value condition string for a login request. Build chooses the
 * credential entries by the runtime type of the auth data and passes the same builder by reference
 * to AppendCommonConditions. That method adds the user agent, agent parameters and optional
 * session fields, and then enforces the length cap on the whole string.
 */
using QuadeRex.Authentication;
using System;
using System.Text;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class LoginRequestConditionBuilder
    {
        public static string Build(
            AuthData authData,
            string userAgent,
            string userAgentParams,
            string securityId,
            string environment,
            int? sessionType,
            bool compressionSupported,
            string impersonatedlogin)
        {
            if (authData is null)
                throw new ArgumentNullException(nameof(authData));

            StringBuilder condition = new StringBuilder();

            if (authData is SecureCredentials credentials)
            {
                using (var password = credentials.GetPassword())
                {
                    condition
                        .AppendQuotedArgument("gv.password", UsernameAndPassword.Obfuscate(password))
                        .AppendQuotedArgument(",gv.login", UsernameAndPassword.Obfuscate(credentials.Username));
                }
            }
            else if (authData is BearerToken irisCredentials)
            {
                condition
                    .AppendQuotedArgument("gv.token", irisCredentials.GetUnsecureTokenString());
            }

            AppendCommonConditions(
                userAgent,
                userAgentParams,
                securityId,
                environment,
                sessionType,
                compressionSupported,
                impersonatedlogin,
                ref condition);

            return condition.ToString();
        }

        private static void AppendCommonConditions(
            string userAgent,
            string userAgentParams,
            string securityId,
            string environment,
            int? sessionType,
            bool compressionSupported,
            string impersonatedlogin,
            ref StringBuilder condition)
        {
            // The user agent and agent parameters are always written, falling back to defaults
            // when they are empty. Every later entry is added only when its value is set. For
            // example, sessionType 2 with compression on adds
            // ",gv.sessiontype=2,gv.compressiontype='deflate'".
            condition
                .AppendQuotedArgument(",gv.useragent", UserAgentHelpers.EnsureUserAgent(userAgent))
                .AppendQuotedArgument(",gv.agentparams", UserAgentParamsHelper.EnsureUserAgentParams(userAgentParams));

            if (!string.IsNullOrEmpty(securityId))
            {
                // Unlike the quoted entries, the security id is appended as it is, without quotes
                // or quote escaping.
                condition.Append(",gv.sid=").Append(securityId);
            }

            if (!string.IsNullOrEmpty(environment))
            {
                condition.AppendQuotedArgument(",gv.environment", environment);
            }

            if (!(sessionType is null))
            {
                condition.Append(",gv.sessiontype=").Append(sessionType.Value);
            }

            if (compressionSupported)
            {
                condition.Append(",gv.compressiontype='deflate'");
            }

            if (!string.IsNullOrEmpty(impersonatedlogin))
            {
                condition.AppendQuotedArgument(",gv.impersonatedlogin", impersonatedlogin);
            }

            // The check runs after every entry has been added, so the 32767-character limit
            // applies to the whole condition string. Going over it throws a plain Exception.
            if (condition.Length > short.MaxValue)
                throw new Exception("Username and password are too long.");
        }
    }
}
