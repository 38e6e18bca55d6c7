namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Quote condition of a tick (<c>gv.ticktype</c>).
    /// </summary>
    public enum TickType
    {
        Trade = 0,
        Bid = 1,
        Ask = 2
    }
}
