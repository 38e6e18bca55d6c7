using System;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A weak reference to an object, which the garbage collector may take.
    /// </summary>
    public sealed class WeakRef<T> where T : class
    {
        private readonly WeakReference<T> _reference;

        public WeakRef(T target)
        {
            _reference = new WeakReference<T>(target);
        }

        /// <summary>
        /// The object, or null when it was collected.
        /// </summary>
        public T Target => _reference.TryGetTarget(out var target) ? target : null;

        public bool TryGetTarget(out T target) => _reference.TryGetTarget(out target);

        public void SetTarget(T target) => _reference.SetTarget(target);
    }
}
