using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Windows.Controls.Data;

/// <summary>
/// Holds data to be pre-filled in login controls.
/// </summary>
public struct SessionServerEnvironment {
    public ServerEnvironment Environment { get; set; }
    public bool Selected { get; set; }
}
