using System;

namespace QuadeRex
{
    /// <summary>
    /// An object shared by reference count: <see cref="IncrementRefCount"/> takes a reference, <see cref="IDisposable.Dispose"/>
    /// gives one back.
    /// </summary>
    public interface IRefCounted : IDisposable
    {
        int RefCount { get; }

        void IncrementRefCount();
    }
}
