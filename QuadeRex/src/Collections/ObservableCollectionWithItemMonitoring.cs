/*
 * Keeps a collection that also forwards each item's PropertyChanged event to its own
 * ItemPropertyChanged subscribers. It listens to items only while T implements
 * INotifyPropertyChanged and at least one subscriber exists. The first subscriber hooks every
 * current item and the last one to leave unhooks them all. The insert, remove, set and clear
 * overrides keep those hooks in step with the contents. Forwarding is skipped while
 * UpdatesSuppressed is set.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace QuadeRex.Collections
{
    public class ObservableCollectionWithItemMonitoring<T> : SuppressableObservableCollection<T>, ICollectionItemChanged<T>
    {
        /// <summary>
        /// Checked against T itself, so with T as object this is false and no item is ever
        /// observed, even items that raise PropertyChanged.
        /// </summary>
        private readonly bool _supportsItemPropertyChanged;
        private CollectionItemPropertyChanged<T> _itemPropertyChanged;

        public ObservableCollectionWithItemMonitoring()
        {
            _supportsItemPropertyChanged = GetSupportsItemPropertyChanged();
        }

        public ObservableCollectionWithItemMonitoring(IEnumerable<T> collection)
            : base(collection)
        {
            _supportsItemPropertyChanged = GetSupportsItemPropertyChanged();
        }

        public ObservableCollectionWithItemMonitoring(List<T> list)
            : base(list)
        {
            _supportsItemPropertyChanged = GetSupportsItemPropertyChanged();
        }

        protected bool UsingItemChangeHandlers => _supportsItemPropertyChanged && _itemPropertyChanged != null;

        public event CollectionItemPropertyChanged<T> ItemPropertyChanged
        {
            add
            {
                if (_supportsItemPropertyChanged)
                {
                    // A null delegate means no subscriber yet, so existing items get hooked once
                    // here before the first handler is stored.
                    if (_itemPropertyChanged == null)
                        TryAttachItemPropertyChangedHandlers();
                    _itemPropertyChanged += value;
                }
            }
            remove
            {
                if (_supportsItemPropertyChanged)
                {
                    _itemPropertyChanged -= value;
                    // Removing the last handler leaves the delegate null, so every item is
                    // unhooked.
                    if (_itemPropertyChanged == null)
                        TryDetachItemPropertyChangedHandlers();
                }
            }
        }

        protected override void ClearItems()
        {
            // Unhooks before the base clear, while the items can still be enumerated.
            if (UsingItemChangeHandlers)
                TryDetachItemPropertyChangedHandlers();
            base.ClearItems();
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (UsingItemChangeHandlers)
                AttachPropertyChangedHandlerCore(item);
        }

        protected override void RemoveItem(int index)
        {
            // Runs before the base removal so this[index] still yields the outgoing item.
            if (UsingItemChangeHandlers)
                DetachPropertyChangedHandlerCore(this[index]);
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            // Read once so the old and new items are both handled under the same condition.
            var usingItemChangeHandlers = UsingItemChangeHandlers;
            if (usingItemChangeHandlers)
                DetachPropertyChangedHandlerCore(this[index]);
            base.SetItem(index, item);
            if (usingItemChangeHandlers)
                AttachPropertyChangedHandlerCore(item);
        }

        protected virtual void OnItemPropertyChanged(T item, PropertyChangedEventArgs e)
        {
            if (UpdatesSuppressed)
                return;
            _itemPropertyChanged?.Invoke(this, item, e);
        }

        private void ItemPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the item that raised the event, so it is passed on as T.
            OnItemPropertyChanged((T) sender, e);
        }

        private bool GetSupportsItemPropertyChanged()
        {
            return typeof(INotifyPropertyChanged).IsAssignableFrom(typeof(T));
        }

        private void TryAttachItemPropertyChangedHandlers()
        {
            // An item held twice is hooked twice and so forwards each change twice.
            foreach (var item in this)
                AttachPropertyChangedHandlerCore(item);
        }

        private void TryDetachItemPropertyChangedHandlers()
        {
            foreach (var item in this)
                DetachPropertyChangedHandlerCore(item);
        }

        private void AttachPropertyChangedHandlerCore(T item)
        {
            if (_supportsItemPropertyChanged && item != null)
                ((INotifyPropertyChanged) (object) item).PropertyChanged += ItemPropertyChangedHandler;
        }

        private void DetachPropertyChangedHandlerCore(T item)
        {
            if (_supportsItemPropertyChanged && item != null)
                ((INotifyPropertyChanged) (object) item).PropertyChanged -= ItemPropertyChangedHandler;
        }
    }
}
