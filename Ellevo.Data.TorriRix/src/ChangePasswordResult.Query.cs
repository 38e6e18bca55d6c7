using System;
using System.Linq;
using System.Security;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;

namespace Ellevo.Data.TorriRix
{
    public partial class ChangePasswordResult
    {
        /// <summary>
        /// Sends Authentication/CHANGE_PASSWORD with the old and new passwords (obfuscated as at login) and
        /// reports the server's answer: true when it accepted the change, false with its error otherwise.
        /// </summary>
        private void FetchData(SecureString oldPassword, SecureString newPassword)
        {
            _status = SynchronizationStatus.Synchronizing;
            var condition = "gv.password=" + Quote(UsernameAndPassword.Obfuscate(oldPassword))
                + ",gv.newpassword=" + Quote(UsernameAndPassword.Obfuscate(newPassword));
            var command = QueryGenerators.ChangePassword(_connection).Async.Where(condition).Select(row => (bool?)true);
            _command = command;
            command.ResponseReceived += _ =>
            {
                if (command.DownloadStatus == DownloadStatus.Error)
                {
                    _result = false;
                    _errorMessage = command.ErrorDescription?.ToString();
                    _errorCode = Helpers.ErrorDescriptionToErrorCode(command);
                    _status = SynchronizationStatus.Error;
                }
                else
                {
                    _result = true;
                    _status = SynchronizationStatus.Stable;
                }
                OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            };
        }

        private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
    }
}
