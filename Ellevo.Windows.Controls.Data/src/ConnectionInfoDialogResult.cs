using Ellevo.Connectivity.IpcClient;

#nullable enable

namespace Ellevo.Windows.Controls.Data;

/// <summary>What the user chose in <see cref="ConnectionInfoDialog"/>: whom to impersonate, which environment and server set to switch to.</summary>
public sealed class ConnectionInfoDialogResult
{
    public string? ImpersonateAs { get; init; }

    public ServerEnvironment Environment { get; init; }

    public ServerSet? ServerSet { get; init; }
}
