/*
 * Stores a login session in the user's Credentials.xml file. The credentials go through one shared
 * AuthenticationData instance. The server environment is kept as two payload entries, its id and
 * its name. Loading reads both back into an immutable LoginSessionData. Saving writes the
 * credentials first and then the environment. Deleting removes the credentials and then clears the
 * environment entries by writing nulls. Each payload read or write opens its accessor in a using
 * block.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using System.Security;

namespace Ellevo.Windows.Controls.Data
{
	public sealed class LoginSessionData
	{
		const string EnvironmentIdTag = "EnvironmentId";
		const string EnvironmentNameTag = "EnvironmentName";
		public static string UserFilePath { get; } = MvEnvironment.GetUserFilePath("Credentials.xml", true);
		/// <summary>
		/// Static initializers run in textual order, so UserFilePath is already set here, and every
		/// method shares this one store.
		/// </summary>
		static readonly AuthenticationData __authenticationData = new AuthenticationData(UserFilePath);
		public CredentialsData CredentialsData { get; }
		public ServerEnvironment? ServerEnvironment { get; }

		public LoginSessionData(CredentialsData data, ServerEnvironment? environment)
		{
			CredentialsData = data;
			ServerEnvironment = environment;
		}
		public static LoginSessionData LoadFromUserFolder()
		{
			var credentials = __authenticationData.LoadCredentialsData();
			ServerEnvironment? environment = null;
			using (var accessor = __authenticationData.GetPayloadDataAccessObject())
			{
				// An environment is restored only when a non-blank id is stored, and a stored name
				// with no id is ignored.
				if (accessor.TryGet(EnvironmentIdTag, out string environmentId) && !string.IsNullOrWhiteSpace(environmentId))
				{
					// For example, id "X" with an empty name produces ServerEnvironment("X"). With
					// no id, the environment stays null and the credentials are still returned.
					if (accessor.TryGet(EnvironmentNameTag, out string environmentName) && !string.IsNullOrWhiteSpace(environmentName))
						environment = new ServerEnvironment(environmentName, environmentId);
					else
						environment = new ServerEnvironment(environmentId);
				}
				return new LoginSessionData(credentials, environment);
			}
		}
		public static void DeleteEnvironmentFromPayload() => SaveEnvironmentToUserFolder(null);
		static void SaveEnvironmentToUserFolder(ServerEnvironment? environment)
		{
			using (var accessor = __authenticationData.GetPayloadDataAccessObject())
			{
				// Both entries are overwritten on every save, so values from an earlier
				// environment are replaced, not merged.
				accessor[EnvironmentIdTag] = environment?.Id;
				accessor[EnvironmentNameTag] = environment?.Name;
			}
		}
		public static CredentialsData LoadCredentialsData() => __authenticationData.LoadCredentialsData();
		public static void SaveCredentialsData(string username, SecureString password, PasswordSaveMethod saveMethod) => __authenticationData.SaveCredentialsData(username, password, saveMethod);
		public static void SaveCredentialsData(SecureCredentials credentials, PasswordSaveMethod saveMethod) => __authenticationData.SaveCredentialsData(credentials, saveMethod);
		public static void SaveToUserFolder(string username, SecureString password, PasswordSaveMethod saveMethod, ServerEnvironment? environment)
		{
			// If saving the credentials throws, the environment is not written.
			SaveCredentialsData(username, password, saveMethod);
			SaveEnvironmentToUserFolder(environment);
		}
		public static void SaveToUserFolder(SecureCredentials credentials, PasswordSaveMethod saveMethod, ServerEnvironment? environment)
		{
			SaveCredentialsData(credentials, saveMethod);
			SaveEnvironmentToUserFolder(environment);
		}
		public static void DeleteSessionDataFromUserFolder()
		{
			__authenticationData.RemoveCredentialsData();
			DeleteEnvironmentFromPayload();
		}
		public override string ToString()
		{
			// ToString produces "'n/a'" when there are no credentials, and adds an env suffix only
			// when an environment exists.
			if (CredentialsData is object)
			{
				if (ServerEnvironment.HasValue)
					return $"'{CredentialsData}' [env={ServerEnvironment.Value}]";
				else
					return $"'{CredentialsData}'";
			}
			else
			{
				if (ServerEnvironment.HasValue)
					return $"'n/a' [env={ServerEnvironment.Value}]";
				else
					return "'n/a'";
			}
		}
	}
}
