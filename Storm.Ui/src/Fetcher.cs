using System.Threading.Tasks;

namespace Storm.Ui
{
    /// <summary>
    /// A single query's result, which can be given up on before it comes.
    /// </summary>
    public interface Fetcher<T>
    {
        Task<T> Result { get; }

        bool TryCancel();
    }
}
