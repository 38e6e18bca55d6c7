namespace Ellevo.Data
{
    /// <summary>
    /// Outcome of an operation on local symbols or their folders.
    /// </summary>
    public interface LocalSymbolsOperationResult<out T> : SynchronizedResult<T>
    {
    }
}
