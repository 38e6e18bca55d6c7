using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Windows.Controls.Data;

/// <summary>
/// Container data class for the <see cref="ServerEnvironment"/> and state information
/// applicable in the context of the <see cref="LoginDialog"/>.
/// </summary>
public sealed class LoginDialogEnvironmentInfo {
    private readonly int _flags;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoginDialogEnvironmentInfo"/> class.
    /// </summary>
    public LoginDialogEnvironmentInfo(ServerEnvironment environment, bool isDefault = false, bool isSaved = false, bool isMatched = false) {
        Environment = environment;
        _flags = (isDefault ? 1 : 0) |
                 (isSaved ? 2 : 0) |
                 (isMatched ? 4 : 0);
    }

    /// <summary>
    /// Gets the <see cref="ServerEnvironment"/> instance that is described by this class.
    /// </summary>
    public ServerEnvironment Environment { get; }

    /// <inheritdoc cref="ServerEnvironment.Name"/>
    public string? Name => Environment.Name;

    /// <inheritdoc cref="ServerEnvironment.Id"/>
    public string? Id => Environment.Id;

    /// <summary>
    /// Gets a value indicating whether this environment is the default one. The default one is
    /// typically the first for a given installation/configuration.
    /// </summary>
    public bool IsDefault => (_flags & 1) != 0;

    /// <summary>
    /// Gets a value indicating whether this environment is the one that has been saved since
    /// last login. This flag is set when the previous login resulted in successful creation of
    /// this environment.
    /// </summary>
    public bool IsSaved => (_flags & 2) != 0;

    /// <summary>
    /// Gets a value indicating whether this environment matches the request given to the <see cref="LoginDialog"/>.
    /// Under most cases, this flag will be set.
    /// </summary>
    public bool IsMatched => (_flags & 4) != 0;

    /// <summary>
    /// Gets a value indicating whether this is the environment previously created, but it
    /// doesn't match the current request given to the <see cref="LoginDialog"/>. Typical
    /// case is when we have old format Id=... of the data access (like S3.Te), but the current
    /// connection request only identifies by Symbol=...
    /// </summary>
    public bool IsMissing => IsSaved && !IsMatched;

    /// <inheritdoc />
    public override string ToString() {
        string result = Environment.ToString();

        if (IsSaved) {
            result += IsMatched ? "; saved-matched"
                                : "; saved-unmatched!";
        }
        if (IsDefault) {
            result += "; default";
        }

        return result;
    }
}
