using System;
using System.Security;
using QuadeRex.Security;

namespace Ellevo.Windows.Controls.Data
{
    public class PasswordChangedEventArgs : EventArgs
    {
        // Note: these private fields are only used for indicating whether password strings
        // are provided with the event. The actual strings themselves must be obtained by
        // calling the two "GetXPassword()" methods provided by this class.
        private readonly SecureString? _oldPassword;
        private readonly SecureString? _newPassword;

        public PasswordChangedEventArgs(SecureString? oldPassword, SecureString? newPassword)
        {
            _oldPassword = oldPassword?.GetReadOnlyCopy();
            _newPassword = newPassword?.GetReadOnlyCopy();
        }

        /// <summary>
        /// Get read-only copy of OldPassword to prevent changes
        /// </summary>
        public SecureString? GetOldPassword()
        {
            return _oldPassword?.GetReadOnlyCopy();
        }

        /// <summary>
        /// Get read-only copy of NewPassword to prevent changes
        /// </summary>
        public SecureString? GetNewPassword()
        {
            return _newPassword?.GetReadOnlyCopy();
        }
    }
}
