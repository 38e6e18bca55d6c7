/*
 * Wraps a live object that reports synchronization status and replays its changes on one
 * synchronization context. A property change on the wrapped object is snapshotted into
 * StateUpdateData on the raising thread and posted to SyncContext. On that context the wrapper
 * copies the error message and status and raises its own PropertyChanged. Releasing the wrapper
 * disposes the wrapped object when it is disposable.
 */
using System;
using System.ComponentModel;
using System.Threading;
using JetBrains.Annotations;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

#pragma warning disable 562

namespace Ellevo.Data.TorriRix
{
    internal abstract partial class PerContextLiveObjectWrapper<TLiveObj> : RefCountedImpl, WithSynchronizationStatus, INotifyPropertyChanged where TLiveObj : WithSynchronizationStatus
    {
        protected class StateUpdateData
        {
            public readonly string ErrorMessage;
            public readonly string ChangedProperty;
            public readonly SynchronizationStatus Status;

            /// <summary>
            /// Copies status and error message when the change happens, so a post that runs later
            /// still carries the state that went with that change.
            /// </summary>
            public StateUpdateData(WithSynchronizationStatus actual, string changedPropertyName)
            {
                Status = actual.Status;
                ErrorMessage = actual.ErrorMessage;
                ChangedProperty = changedPropertyName;
            }
        }

        private readonly SendOrPostCallback _propertyChangedCallback;

        protected TLiveObj Actual { get; }
        [NotNull] protected SyncContextKey SyncContext { get; }
        protected abstract StateUpdateData MakeStatusUpdateData(string changedPropertyName);

        public string ErrorMessage { get; private set; }

        private SynchronizationStatus _status;
        public SynchronizationStatus Status
        {
            get => _status;
            private set
            {
                // Equal values are ignored, so OnStatusChanged only sees real transitions and
                // receives the old value.
                if (value == _status)
                    return;
                var prevStatus = _status;
                _status = value;
                OnStatusChanged(prevStatus);
            }
        }

        protected virtual void OnStatusChanged(SynchronizationStatus prevStatus) { }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        protected virtual void OnActualStateChanged(StateUpdateData stateUpdateData)
        {
            // ErrorMessage is set before Status, so OnStatusChanged overrides and PropertyChanged
            // handlers already see the matching message.
            ErrorMessage = stateUpdateData.ErrorMessage;
            Status = stateUpdateData.Status;
            OnPropertyChanged(new PropertyChangedEventArgs(stateUpdateData.ChangedProperty));
        }

        private void OnActualStateChangedStub(object state)
        {
            OnActualStateChanged((StateUpdateData) state);
        }

        /// <summary>
        /// A null args object gives a null property name, which the posted update passes on to its
        /// own event.
        /// </summary>
        private void OnActualPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var statusUpdate = MakeStatusUpdateData(e?.PropertyName);

            ((SynchronizationContext) SyncContext).Post(_propertyChangedCallback, statusUpdate);
        }

        protected override void OnReleased()
        {
            ( Actual as IDisposable )?.Dispose();
        }
    }
}
