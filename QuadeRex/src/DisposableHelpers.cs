using System;

namespace QuadeRex
{
    public static class DisposableHelpers
    {
        /// <summary>
        /// Disposes of the object, if any, and sets the reference to null.
        /// </summary>
        public static void DisposeAndNull<T>( ref T disposable ) where T : class, IDisposable
        {
            var value = disposable;
            disposable = null;
            value?.Dispose();
        }
    }
}
