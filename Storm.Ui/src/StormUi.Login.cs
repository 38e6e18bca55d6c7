using System;
using System.Diagnostics;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Data.TorriRix;
using Ellevo.Windows.Controls.Data;
using QuadeRex.Authentication;
using QuadeRex.Authentication.OidcClient;
using Storm.DataSource;

namespace Storm.Ui
{
	/// <summary>
	/// The login: the login dialog when the add-in has started, when the user asks (the Not Connected button) and when the server
	/// asks for credentials again (<see cref="DataSourceManager.CredentialsNeeded"/>, with its message); then the connection.
	/// </summary>
	public partial class StormUi
	{
		private bool _loggingIn;

		/// <summary>
		/// A saved session that logs in by itself (AutoLogin, with its password) logs in without the dialog, unless the server has
		/// just refused a login. Otherwise the login dialog, shown again with the server's message until a login connects or the
		/// user cancels. A login in progress shows its own refusal.
		/// </summary>
		private async void ShowLogin(string errorMessage)
		{
			if (_loggingIn)
				return;

			try
			{
				_loggingIn = true;
				var session = SessionData.Load(null);
				var saved = session?.CredentialsData;
				ServerSetManager.TryLoadFromAppData(out var serverSets);
				var saveMethod = saved == null || saved.SaveMethod == PasswordSaveMethod.None ? PasswordSaveMethod.Forgot : saved.SaveMethod;
				var result = string.IsNullOrEmpty(errorMessage) && saveMethod == PasswordSaveMethod.AutoLogin && saved.AuthData != null
					? new LoginDialogResult(false, session, serverSets?.LastUsedServerSet, null, null, null)
					: ShowLoginDialog(serverSets, session, errorMessage, ref saveMethod);
				while (result != null)
				{
					try
					{
						await LoginAsync(result, saveMethod);
						return;
					}
					catch (AuthenticationException ex)
					{
						result = ShowLoginDialog(serverSets, result.SessionData ?? session, ex.Message, ref saveMethod);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("The login failed: " + ex);
			}
			finally
			{
				_loggingIn = false;
			}
		}

		/// <summary>
		/// The login dialog (WPF) in the mode the settings imply: the server sets of Servers.xml with the last used one selected, or
		/// else the bootstrap service with the saved environment. It shows the saved user (and password) and the error; null when
		/// the user cancels. <paramref name="saveMethod"/> comes in as the saved choice and goes out as the dialog's.
		/// </summary>
		private LoginDialogResult ShowLoginDialog(ServerSetManager serverSets, SessionData session, string errorMessage, ref PasswordSaveMethod saveMethod)
		{
			var userAgent = "ExcelTools/" + StormVersion;
			using var dialog = serverSets != null
				? new LoginDialog(userAgent, serverSets.AvailableServerSets, serverSets.LastUsedSetName)
				: new LoginDialog(userAgent, session?.ServerEnvironment, session?.CredentialsData?.Username);
			dialog.Username = session?.CredentialsData?.Username;
			if (session?.CredentialsData?.AuthData is SecureCredentials credentials)
				dialog.Credentials = credentials;
			dialog.SaveCredentials = saveMethod;
			dialog.ErrorMessage = errorMessage;
			TrySetAppWindowOwner(dialog, centerOwner: true);
			if (dialog.ShowDialog() != true)
				return null;

			saveMethod = dialog.SaveCredentials;
			if (dialog.UseSSO)
				return new LoginDialogResult(true, dialog.UserParameterSet, dialog.Username);

			using var authData = dialog.Credentials;
			return new LoginDialogResult(false, new SessionData(new CredentialsData(authData), dialog.SelectedEnvironment),
				dialog.ServerSet, dialog.ServerEnvironments, dialog.UserParameterSet, null);
		}

		/// <summary>
		/// Logs in with what the login dialog returned: with single sign-on (the user's OIDC parameters name the identity provider)
		/// the token of QuadeRex.Authentication.OidcClient's <see cref="Authenticator"/>, else the user name and password, on the dialog's server set (none: the
		/// bootstrap service's). Once connected the session is saved as <paramref name="saveMethod"/> (the dialog's choice) says,
		/// and a server set of Servers.xml becomes the last used one. A refused login ends in an
		/// <see cref="AuthenticationException"/> with the server's message.
		/// </summary>
		public async Task<ConnectionSet> LoginAsync(LoginDialogResult result, PasswordSaveMethod saveMethod)
		{
			var authData = result.SessionData?.CredentialsData?.AuthData;
			if (result.UseSSO)
			{
				var configuration = new OidcConfiguration(result.UserParameterSet.Parameters) { LoginHint = result.LoginHint };
				var signIn = await new Authenticator(configuration).Login(CancellationToken.None);
				if (signIn.IsError)
					throw new AuthenticationException(signIn.Error);
				authData = new BearerToken(signIn.AccessToken);
			}

			var refused = new TaskCompletionSource<ConnectionSet>();
			Action<string> onRefused = message => refused.TrySetException(new AuthenticationException(message));
			DataSourceManager.CredentialsNeeded += onRefused;
			ConnectionSet connectionSet;
			try
			{
				connectionSet = await await Task.WhenAny(DataSourceManager.Instance.Connect(result.ServerSet, authData), refused.Task);
			}
			finally
			{
				DataSourceManager.CredentialsNeeded -= onRefused;
			}

			if (!result.UseSSO)
				SessionData.Save(authData as SecureCredentials, saveMethod, result.SessionData.ServerEnvironment);
			if (result.ServerSet?.Name != null)
				ServerSetManager.SaveLastUsedSetName(result.ServerSet.Name);
			return connectionSet;
		}
	}
}
