using System;
using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A sequence that gets its items from a function on first use and keeps them until <see cref="Reset"/>.
    /// </summary>
    public class EnumerableProxy<TEnumerable, T> : IEnumerable<T>, IDisposable
        where TEnumerable : IEnumerable<T>
    {
        private readonly Func<TEnumerable> _factory;
        private TEnumerable _items;
        private bool _hasItems;

        public EnumerableProxy(Func<TEnumerable> f)
        {
            _factory = f ?? throw new ArgumentNullException(nameof(f));
        }

        public void Reset()
        {
            lock (_factory)
            {
                _hasItems = false;
                _items = default;
            }
        }

        /// <summary>
        /// Lets go of the items; the next use gets them again.
        /// </summary>
        public void Dispose() => Reset();

        public IEnumerator<T> GetEnumerator()
        {
            TEnumerable items;
            lock (_factory)
            {
                if (!_hasItems)
                {
                    _items = _factory();
                    _hasItems = true;
                }

                items = _items;
            }

            return items == null ? EmptyEnumerator<T>.Instance : items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
