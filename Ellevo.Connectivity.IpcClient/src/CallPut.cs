namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Option right as the server sends it (<c>gv.callput</c>).
    /// </summary>
    public enum CallPut
    {
        Call = 0,
        Put = 1
    }
}
