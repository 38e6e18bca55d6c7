/*
 * Supplies one shared, inert DisposableLiveList per item type, which always reports stable status,
 * no items and no error, and ignores subscriptions, Dispose and Refresh.
 */
using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    public static class EmptyDisposableList<ItemType>
    {
        /// <summary>
        /// Created once per ItemType and shared by every caller; because Dispose does nothing,
        /// disposing it leaves it usable.
        /// </summary>
        public static DisposableLiveList<ItemType> Instance { get; } = new EmptyDisposableListImpl<ItemType>();

        private class EmptyDisposableListImpl<T> : DisposableLiveList<T>
        {
            public IEnumerable<T> Items => EmptyEnumerable<T>.Instance;

            IEnumerable<T> SynchronizedResult<IEnumerable<T>>.Result => Items;

            public SynchronizationStatus Status => SynchronizationStatus.Stable;

            /// <summary>
            /// Handlers are dropped, so PropertyChanged is never raised.
            /// </summary>
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
            {
                add { }
                remove { }
            }

            public string ErrorMessage => null;

            public int? ErrorCode => null;

            public void Dispose()
            {
            }

            public void Refresh()
            {
            }
        }
    }
}
