/*
 * Stores and restores a login session. Credentials go through one shared AuthenticationData built
 * from Credentials.xml in the user folder, and the chosen server environment is kept as Id and
 * Name entries in its payload store. Load combines given AuthData, or the saved credentials, with
 * the saved environment, and the Save overloads write the same two entries that Load reads.
 * AdjustServerEnvironment then replaces a stored environment that the known list lacks.
 */
namespace Ellevo.Windows.Controls.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Claims;

using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;

/// <summary>Holds user's session data.</summary>
public sealed class SessionData {
    private const string __traceCategory = nameof(SessionData);

    private const string __environmentIdTag = "EnvironmentId";
    private const string __environmentNameTag = "EnvironmentName";

    public static string UserFilePath { get; } =
        MvEnvironment.GetUserFilePath("Credentials.xml", tryCreateFoldersOnPath: true);

    /// <summary>
    /// Built once from UserFilePath; every static load, save and delete below goes through this one
    /// instance.
    /// </summary>
    private static readonly AuthenticationData __authenticationData = new(UserFilePath);

    public CredentialsData? CredentialsData { get; }

    public ServerEnvironment? ServerEnvironment { get; private set; }
    
    public IEnumerable<Claim>? IdentityClaims { get; set; }

    public SessionData(CredentialsData data, ServerEnvironment? environment) {
        CredentialsData = data;
        ServerEnvironment = environment;
    }

    /// <summary>
    /// Handles cases in which (a) user data specifies the wrong environment and (b) no environment
    /// has been specified at all. In these cases, first environment in the provided array of
    /// existing environments is used.
    /// </summary>
    public void AdjustServerEnvironment(ICollection<ServerEnvironment> existingEnvironments) {
        ExceptionHelpers.ThrowIfNull(existingEnvironments, nameof(existingEnvironments));

        // An empty collection is rejected here because the First call below would have nothing to
        // return.
        if (existingEnvironments.Count is 0) {
            ExceptionHelpers.ThrowArgument(nameof(existingEnvironments), "Array length must not be 0");
        }

        // If no known entry Equals the current environment, the first entry takes its place. For
        // example, known [A, B] with current C gives A, while current B is kept.
        if (!existingEnvironments.Any(x => x.Equals(ServerEnvironment))) {
            ServerEnvironment = existingEnvironments.First();
        }
    }

    #region Save & Load

    public static CredentialsData? LoadCredentialsData() => __authenticationData.LoadCredentialsData();

    public static void SaveCredentialsData(string username, SecureString? password, PasswordSaveMethod saveMethod)
        => __authenticationData.SaveCredentialsData(username, password, saveMethod);

    public static void SaveCredentialsData(SecureCredentials credentials, PasswordSaveMethod saveMethod) {
        __authenticationData.SaveCredentialsData(credentials, saveMethod);
    }

    public static SessionData? Load(AuthData? authData) {
        try {
            // An explicit authData takes precedence over saved credentials; a null from
            // LoadCredentialsData is passed on to the constructor unchanged.
            CredentialsData? credentialsData = authData != null
                                                   ? new CredentialsData(authData)
                                                   : __authenticationData.LoadCredentialsData();

            ServerEnvironment? environment = null;
            using (var dao = __authenticationData.GetPayloadDataAccessObject()) {
                // An environment is rebuilt only when a non-blank Id is stored; a missing or blank
                // Id leaves it null.
                if (dao.TryGet(__environmentIdTag, out string? id) && !string.IsNullOrWhiteSpace(id)) {
                    if (dao.TryGet(__environmentNameTag, out string? name) && !string.IsNullOrWhiteSpace(name)) { // new entries will also contain the old name
                        environment = new ServerEnvironment(name, id);
                    } else { // keep this option for backwards compatiblity with saved data from previous version(s)
                        environment = new ServerEnvironment(id);
                    }
                }

                return new SessionData(credentialsData!, environment);
            }
        } catch {
            // Any failure while reading credentials or the payload is reported as null, so callers
            // must treat null as no session.
            return null;
        }
    }

    /// <summary>
    /// Clears sesion-related data from the user folder.
    /// </summary>
    /// <remarks>
    /// Keep in mind that the data is not securely destroyed.
    /// </remarks>
    public static void DeleteSessionDataFromUserFolder() {
        __authenticationData.RemoveCredentialsData();
        // Saving a null environment writes null to both entries, and Load then finds no usable Id
        // and yields no environment.
        Save(default(ServerEnvironment?));
    }

    public static void Save(ServerEnvironment? environment) {
        // Both entries are written through one access object, which is disposed when the method
        // returns.
        using var dao = __authenticationData.GetPayloadDataAccessObject();

        dao[__environmentIdTag] = environment?.Id;
        dao[__environmentNameTag] = environment?.Name;
    }

    /// <summary>
    /// Credentials are saved first; if that call throws, the stored environment is left as it was.
    /// </summary>
    public static void Save(SecureCredentials? credentials, PasswordSaveMethod saveMethod, ServerEnvironment? environment) {
        __authenticationData.SaveCredentialsData(credentials, saveMethod);
        Save(environment);
    }

    /// <summary>
    /// Keeps only the user name, saved without a password and with PasswordSaveMethod.None.
    /// </summary>
    public static void Save(string? username) => __authenticationData.SaveCredentialsData(username, null, PasswordSaveMethod.None);

    #endregion
}
