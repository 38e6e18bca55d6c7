using System;
using System.Threading;
using System.Threading.Tasks;

namespace Storm.Ui
{
    /// <summary>
    /// A fetch that runs its queries together and reports its progress (<see cref="FetcherProgressWindow"/>).
    /// </summary>
    public interface ICombinedFetcher<T>
    {
        Task<T> Start(IProgress<FetcherProgress> progress = null, CancellationToken ct = default);
    }
}
