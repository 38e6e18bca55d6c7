using System;
using System.Security;

namespace Ellevo.Data
{
    /// <summary>
    /// Change password facet. 
    /// </summary>
    public interface ChangePasswordFacet : MarketConnection
    {
        /// <summary>
        /// Obtains current username for this connection.
        /// </summary>
        string CurrentUsername { get; }

        /// <summary>
        /// Changes password. This method is insecure. Use overload that accepts SecurePassword arguments instead.
        /// </summary>
        /// <param name="service">service (context) for which the password is to be changed, e.g. "BraveTia".</param>
        /// <param name="oldPassword">current password</param>
        /// <param name="newPassword">new password</param>
        /// <returns>asynchronous result containing information whether password was successfully changed</returns>
        [Obsolete("This method is insecure. Use overload that accepts SecurePassword arguments instead.")]
        PasswordChangeResult ChangePassword(string service, string oldPassword, string newPassword);

        /// <summary>
        /// Changes password.
        /// </summary>
        /// <param name="service">service (context) for which the password is to be changed, e.g. "BraveTia".</param>
        /// <param name="oldPassword">current password</param>
        /// <param name="newPassword">new password</param>
        /// <returns>asynchronous result containing information whether password was successfully changed</returns>
        PasswordChangeResult ChangePassword(string service, SecureString oldPassword, SecureString newPassword);
    }
}
