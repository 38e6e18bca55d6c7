/*
 * Turns a cancellation token into a task that becomes canceled when the token is canceled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Storm.DataSource
{
    internal static class CancellationTokenExtension
    {
        public static Task<T> ToTask<T>(this CancellationToken token)
        {
            var tcs = new TaskCompletionSource<T>();
            token.Register(() => tcs.SetCanceled());
            return tcs.Task;
        }

        public static Task ToTask(this CancellationToken token)
        {
            // The bool type argument only serves as a placeholder result type.
            return token.ToTask<bool>();
        }
    }
}
