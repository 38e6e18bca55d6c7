using System.Security;

using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Windows.Controls.Data;

/// <summary>
/// Encapsulates results of the LoginDialog, i.e. session data and server environments.
/// </summary>
public class LoginDialogResult {
    /// <summary>
    /// Initializes a new instance of the <see cref="LoginDialogResult"/> class.
    /// </summary>
    /// <param name="useSSO">Indicates whether SSO should be used</param>
    /// <param name="sessionData">SessionData containing required login informations</param>
    /// <param name="serverSet">Server set where the user logged in</param>
    /// <param name="environments">Navigation environments</param>
    /// <param name="userParameterSet">Collection of user preference modifications</param>
    public LoginDialogResult(bool useSSO, SessionData sessionData, ServerSet serverSet, ServerEnvironment[] environments, ServerParameterSet userParameterSet, string? loginHint) {
        SessionData = sessionData;
        ServerSet = serverSet;
        Environments = environments;
        UseSSO = useSSO;
        UserParameterSet = userParameterSet;
        LoginHint = loginHint;
    }

    public LoginDialogResult(bool useSSO, ServerParameterSet userParameterSet, string? loginHint) {
        UseSSO = useSSO;
        UserParameterSet = userParameterSet;
        LoginHint = loginHint;
    }

    /// <summary>
    /// Gets the SessionData containing required login informations.
    /// </summary>
    public SessionData? SessionData { get; }

    /// <summary>
    /// Gets the server set where the user logged in.
    /// </summary>
    public ServerSet? ServerSet { get; }

    /// <summary>
    /// Gets the environments available to torririx.
    /// </summary>
    public ServerEnvironment[]? Environments { get; }

    /// <summary>
    /// Gets a value indicating whether to use SSO (user read permissions for the enterprise,
    /// e.g. val_users.vull_ALLOW_SSO).
    /// </summary>
    public bool UseSSO { get; }

    /// <summary>
    /// Gets a <see cref="ServerParameterSet"/> that contains parameter modifications.
    /// </summary>
    public ServerParameterSet UserParameterSet { get; }

    public string? LoginHint { get; }
}
