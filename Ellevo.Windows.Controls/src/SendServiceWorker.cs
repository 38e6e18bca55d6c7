using System.Threading;
using System.Threading.Tasks;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// An operation run by a <see cref="SendTransactionWindow"/> while it shows its progress.
    /// </summary>
    public interface SendServiceWorker
    {
        /// <summary>Whether a failure is reported to the user in a message box.</summary>
        bool AllowErrorDialog { get; }

        /// <returns>The dialog result: true when the operation succeeded.</returns>
        Task<bool> Send(SendTransactionHost transactionHost, CancellationToken cancellationToken);
    }
}
