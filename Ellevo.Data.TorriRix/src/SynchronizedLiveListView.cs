/*
 * Mirrors a LiveList<T> for consumers on one synchronization context, the one current when the
 * view is constructed. The source is asked to push its state once at construction. Each later
 * PropertyChanged on the source is turned into an Update snapshot on the thread that raised it,
 * and that snapshot is applied on the captured context. UpdateState replaces items, status and
 * error together and then raises a single all-properties notification. Releasing the view
 * unsubscribes from the source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal class SynchronizedLiveListView<T> : RefCountedImpl, DisposableLiveList<T>
    {
        private readonly LiveList<T> _real;
        private ReadOnlyArray<T> _items;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The view starts with a reference count of one, so whoever creates it holds the first
        /// reference; onReleased goes to the base for release handling.
        /// </summary>
        public SynchronizedLiveListView(LiveList<T> real, Action onReleased)
            : base(onReleased, null, startRefCount: 1)
        {
            Context = SyncContextKey.Current;

            _real = real;
            _real.PropertyChanged += OnRealPropertyChanged;
            _items = EmptyReadOnlyArray<T>.Instance;

            // Until this first snapshot is applied on Context, Items is empty and Status,
            // ErrorMessage and ErrorCode keep their defaults.
            _real.TryPushState(sender =>
                {
                    var update = Update.Make(_real);
                    Context.InvokeOrPost(() => UpdateState(update));
                });
        }

        protected SyncContextKey Context { get; }

        public IEnumerable<T> Items => _items;
        IEnumerable<T> SynchronizedResult<IEnumerable<T>>.Result => _items;
        public SynchronizationStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }
        public int? ErrorCode { get; private set; }

        public StatePushMode PushState(StatePushCallback pushCallback)
        {
            return _real.TryPushState(pushCallback, this);
        }

        public virtual void Refresh()
        {
            _real.Refresh();
        }

        protected override void OnReleased()
        {
            _real.PropertyChanged -= OnRealPropertyChanged;
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        private sealed class Update
        {
            public readonly ReadOnlyArray<T> Items;
            public readonly SynchronizationStatus Status;
            public readonly string ErrorMessage;
            public readonly int? ErrorCode;

            private Update(
                ReadOnlyArray<T> items,
                SynchronizationStatus status,
                string errorMessage,
                int? errorCode)
            {
                Items = items;
                Status = status;
                ErrorMessage = errorMessage;
                ErrorCode = errorCode;
            }

            public static Update Make(LiveList<T> real)
            {
                var items = real.Items;
                return new(
                    items == null ? EmptyReadOnlyArray<T>.Instance : items.ToReadOnlyArray(),
                    real.Status,
                    real.ErrorMessage,
                    real.ErrorCode);
            }
        }

        /// <summary>
        /// The fields are assigned before the release check. A snapshot posted before release but
        /// run after it still updates the state; it just raises no PropertyChanged.
        /// </summary>
        private void UpdateState(Update update)
        {
            _items = update.Items;
            Status = update.Status;
            ErrorMessage = update.ErrorMessage;
            ErrorCode = update.ErrorCode;

            if (IsReleased)
            {
                return;
            }

            OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        /// <summary>
        /// Adapts UpdateState to the object-typed callback that SynchronizationContext.Post
        /// expects.
        /// </summary>
        private void UpdateStateStub(object state)
        {
            UpdateState((Update)state);
        }

        /// <summary>
        /// The snapshot is taken here, on the thread that raised the change. The values applied
        /// later are the ones seen at this moment, not whatever the source holds when the post
        /// runs.
        /// </summary>
        private void OnRealPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            ((SynchronizationContext)Context).Post(UpdateStateStub, Update.Make(_real));
        }
    }
}
