/*
 * Releases its semaphore slot on Dispose; a null semaphore marks a failed acquisition, and each
 * disposed copy releases again.
 */
using System;

namespace QuadeRex
{
    public readonly struct AsyncSemaphoreConnectionToken : IDisposable
    {
        private readonly AsyncSemaphore _semaphore;

        internal AsyncSemaphoreConnectionToken(AsyncSemaphore semaphore)
        {
            _semaphore = semaphore;
        }

        public bool IsAcquired => _semaphore != null;

        public void Dispose()
        {
            _semaphore?.Release();
        }
    }
}
