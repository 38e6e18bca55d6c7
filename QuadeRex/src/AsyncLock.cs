/*
 * Gives async code mutual exclusion on top of a one-slot AsyncSemaphore; LockAsync hands back a
 * token whose Dispose releases the slot.
 */
using System.Threading;
using System.Threading.Tasks;
using Ellevo;

namespace QuadeRex
{
    public class AsyncLock
    {
        private readonly AsyncSemaphore                       _semaphore;
        private readonly AsyncSemaphoreConnectionToken        _releaserToken;
        private readonly Task<AsyncSemaphoreConnectionToken > _releaserDummyTask;

        public AsyncLock()
        {
            _semaphore     = new AsyncSemaphore( 1 );
            _releaserToken = new AsyncSemaphoreConnectionToken( _semaphore );
            _releaserDummyTask = TaskEx.FromResult( _releaserToken );
        }

        public Task<AsyncSemaphoreConnectionToken > LockAsync()
        {
            var awaitTask = _semaphore.WaitAsync();

            // When the wait has already completed, the cached task holding the shared token is
            // returned, so no continuation or new task is allocated.
            if ( awaitTask.IsCompleted == true ) return _releaserDummyTask;

            return awaitTask.ContinueWith( ContinuationFunc,
                                           CancellationToken.None,
                                           TaskContinuationOptions.ExecuteSynchronously,
                                           TaskScheduler.Default );
        }

        AsyncSemaphoreConnectionToken ContinuationFunc(Task<bool> lockTask)
        {
            // A false result, which the semaphore gives to waiters it cancels, yields a token with
            // no semaphore, so IsAcquired is false and disposing it releases nothing.
            if ( lockTask.IsCompleted == true && lockTask.Result == true )
                return _releaserToken;
            else
                return new AsyncSemaphoreConnectionToken( null );
        }
    }
}
