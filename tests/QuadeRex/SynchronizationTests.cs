using System.Threading;
using QuadeRex;
using Xunit;

namespace Storm.Tests.QuadeRex
{
    public class SynchronizationTests
    {
        [Fact]
        public void AsyncSemaphoreReleasingTooManyKeepsItsWaiters()
        {
            using var semaphore = new AsyncSemaphore(0, 1);
            var waiter = semaphore.WaitAsync();

            Assert.Throws<SemaphoreFullException>(() => semaphore.Release(3));
            Assert.False(waiter.IsCompleted);

            semaphore.Release(1);
            Assert.True(waiter.IsCompleted && waiter.Result);
        }

        [Fact]
        public void SendOnThePostingThreadRunsTheCallback()
        {
            SyncContextKey key = null;
            var thread = new Thread(() => key = SyncContextKey.Current);
            thread.Start();
            thread.Join();
            using var done = new ManualResetEventSlim();

            key.Post(_ => key.Send(__ => done.Set(), null), null);

            Assert.True(done.Wait(5000));
        }
    }
}
