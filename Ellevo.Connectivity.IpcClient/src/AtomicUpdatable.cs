namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A live result row that is told once an update message has been applied to all its fields.
    /// </summary>
    public interface AtomicUpdatable
    {
        void OnUpdated();
    }
}
