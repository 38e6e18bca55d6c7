namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Encoding of a response payload, bits 5-6 of the <see cref="ResponseCode"/>.
    /// </summary>
    public enum MessageFormat
    {
        GV5 = 0,
        Json = 1,
        GV6 = 2
    }
}
