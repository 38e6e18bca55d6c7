/*
 * Runs an asynchronous operation on a connection, but fails it with a LoginException once the
 * connection reports that user credentials are needed. Building the listener registers it on the
 * connection. It then races the operation's task against a completion source that only the
 * credentials callback completes.
 */
using Ellevo.Connectivity.AvalancheClient;
using System;
using System.Threading;
using System.Threading.Tasks;
using Ellevo;
using Ellevo.Connectivity.IpcClient;

namespace Storm.DataSource
{
    internal static class AvalancheExtension
    {

        public static Task<T> ExecuteOrThrow<T>(this AvalancheConnection connection, Func<AvalancheConnection, Task<T>> func)
        {
            var runner = new CredentialsListener<T>(connection, func);
            return runner.Execute();
        }


        private class CredentialsListener<T> : AvalancheListener
        {
            private readonly AvalancheConnection _connection;
            private readonly Func<AvalancheConnection, Task<T>> _func;
            private readonly TaskCompletionSource<T> _credentialsNeededTcs = new TaskCompletionSource<T>();

            public CredentialsListener(AvalancheConnection connection, Func<AvalancheConnection, Task<T>> func)
            {
                _connection = connection;
                _func = func;
                _connection.AddListener(this, SynchronizationContext.Current);
            }

            public void OnUserCredentialsNeeded()
            {
                _credentialsNeededTcs.SetException(new LoginException());
            }

            public async Task<T> Execute()
            {
                var task = _func(_connection);

                // WhenAny yields whichever task finishes first, typed as a plain Task, so the cast
                // restores the result type.
                var completed = (Task<T>)await TaskEx.WhenAny(task, _credentialsNeededTcs.Task);
                // Awaiting the finished task returns its result or rethrows its exception, such as
                // the LoginException from the credentials path.
                return await completed;
            }
        }
    }
}
