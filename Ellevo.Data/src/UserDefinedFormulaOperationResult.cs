namespace Ellevo.Data
{
    /// <summary>
    /// Outcome of an operation on user defined formulas or their folders.
    /// </summary>
    public interface UserDefinedFormulaOperationResult<out T> : SynchronizedResult<T>
    {
    }
}
