namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Why a query failed; <see cref="object.ToString"/> gives the text shown to the user.
    /// </summary>
    public abstract class ErrorMessage
    {
    }
}
