/*
 * Wraps a password change request on a server connection and exposes its result, status and error
 * through properties with change notification.
 */
using System;
using System.ComponentModel;
using System.Security;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using QuadeRex.Security;

namespace Ellevo.Data.TorriRix
{
    public partial class ChangePasswordResult : PasswordChangeResult
    {
        private readonly AsyncServerConnection _connection;
        private bool? _result;
        private SynchronizationStatus _status;
        private string? _errorMessage;
        private int? _errorCode;
        /// <summary>
        /// Request handle, released by Dispose.
        /// </summary>
        private IAsyncQueryResult<bool?>? _command;

        [Obsolete("This constructor is insecure. Use overload that accepts SecureString arguments instead.")]
        public ChangePasswordResult(AsyncServerConnection connection, string oldPassword, string newPassword)
        {
            _connection = connection;
            var insecureOldPassword = oldPassword?.ToSecureString() ?? throw new ArgumentNullException(nameof(oldPassword));
            using var _ = insecureOldPassword;
            var insecureNewPassword = newPassword?.ToSecureString() ?? throw new ArgumentNullException(nameof(newPassword));
            using var __ = insecureNewPassword;
            FetchData(insecureOldPassword, insecureNewPassword);
        }

        public ChangePasswordResult(AsyncServerConnection connection, SecureString oldPassword, SecureString newPassword)
        {
            _connection = connection;
            // Null passwords throw before FetchData is called.
            FetchData(oldPassword ?? throw new ArgumentNullException(nameof(oldPassword)), newPassword ?? throw new ArgumentNullException(nameof(newPassword)));
        }

        public bool? Result => _result;

        public SynchronizationStatus Status => _status;

        public string? ErrorMessage => _errorMessage;

        public int? ErrorCode => _errorCode;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Clears _command before disposing it, so a second Dispose does nothing; SuppressFinalize
        /// runs only when a command was present.
        /// </summary>
        void IDisposable.Dispose()
        {
            var cmd = _command;
            _command = null;
            if (cmd != null)
            {
                cmd.Dispose();
                GC.SuppressFinalize(this);
            }
        }
    }
}
