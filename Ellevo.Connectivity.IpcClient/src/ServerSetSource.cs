namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Where a <see cref="ServerSet"/> came from.
    /// </summary>
    public enum ServerSetSource
    {
        Default = 0,
        File,
        Bootstrap
    }
}
