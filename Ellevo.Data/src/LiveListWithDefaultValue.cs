/*
 * Presents another live list with one extra default item placed before all of its items. Status,
 * error details, refresh and state pushes all go to the wrapped list. Change notifications from
 * the wrapped list are re-raised with this wrapper as the sender.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    ///     For internal use only; do not use
    /// </summary>
    public class LiveListWithDefaultValue<T> : LiveList<T>, IRefreshable, WithStatePush
    {
        private readonly LiveList<T> _list;
        private readonly T _defaultValue;
        private PropertyChangedEventHandler _handler;

        public LiveListWithDefaultValue(LiveList<T> list, T defaultValue)
        {
            // A null list is rejected here, so every later member can use _list without a null
            // check.
            _list = list ?? throw new ArgumentNullException(nameof(list));
            _defaultValue = defaultValue;
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add {
                // The wrapper subscribes to the wrapped list only when the first handler is added
                // and unsubscribes when the last one is removed. While nobody listens, the wrapped
                // list holds no reference back to this wrapper.
                if (_handler == null)
                    _list.PropertyChanged += OnPropertyChanged;
                _handler += value;
            }
            remove {
                _handler -= value;
                if (_handler == null)
                    _list.PropertyChanged -= OnPropertyChanged;
            }
        }

        public StatePushMode PushState(StatePushCallback pushCallback) => _list.TryPushState(pushCallback, this);

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The original event arguments are replaced by a null property name, which by
            // convention means all properties may have changed.
            _handler?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public IEnumerable<T> Items
        {
            get {
                // The default value is always yielded first, so the sequence has at least one item
                // even when the wrapped list is empty. The wrapped items are read lazily as
                // enumeration continues.
                yield return _defaultValue;
                if (_list != null)
                {
                    foreach (T item in _list.Items)
                    {
                        yield return item;
                    }
                }
            }
        }

        public SynchronizationStatus Status => _list.Status;
        public string ErrorMessage => _list.ErrorMessage;
        public int? ErrorCode => _list.ErrorCode;
        public void Refresh() => _list.Refresh();
    }
}
