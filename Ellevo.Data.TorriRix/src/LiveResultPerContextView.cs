/*
 * Holds the latest result, synchronization status and error for one synchronization context, and
 * tells bound consumers about changes through PropertyChanged. Update posts the change to that
 * context. There, UpdateDirect compares against the stored values, stores the new ones and raises
 * at most one event. Lifetime comes from the reference-counted base, which receives the release
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using QuadeRex;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
    internal class LiveResultPerContextView<TResult> : RefCountedImpl, SynchronizedResult<TResult>, ILiveResultPerContextView<TResult>
    {
        private int? _errorCode;

        public LiveResultPerContextView
        (
            SyncContextKey syncContext,
            Action onReleased, // Can't be on the interface!
            SynchronizationStatus status, string errorMessage, int? errorCode = null,
            ReleasingCallback onReleasing = null
        )
            : base(onReleased, onReleasing)
        {
            // A null context is rejected with ArgumentNullException; the result stays at the
            // default of TResult until the first update lands.
            SyncContext = syncContext ?? throw new ArgumentNullException("syncContext");
            Result = default(TResult);
            Status = status;
            ErrorMessage = errorMessage;
            _errorCode = errorCode;
        }

        #region SynchronizedResult<T>.

        public SyncContextKey SyncContext {get;}

        public TResult Result { get; private set; }

        public SynchronizationStatus Status { get; private set; }

        public string ErrorMessage { get; private set; }

        int? WithErrorCode.ErrorCode => _errorCode;

        #endregion SynchronizedResult<T>.


        #region INotifyPropertyChanged


        public event PropertyChangedEventHandler PropertyChanged; // Must be here: the view needs to notify the consumer 

        #endregion INotifyPropertyChanged


        #region LiveResultPerContextView

        /// <summary>
        /// Returns at once and applies the change later on the posted context, so reading Result
        /// right after this may still show the old value.
        /// </summary>
        public void Update(TResult result, SynchronizationStatus status,
                                    string errorMessage, int? errorCode = null)
        {
            ((SynchronizationContext)this.SyncContext).Post(_ => UpdateDirect(result, status, errorMessage, errorCode), null); 
        }

        protected void UpdateDirect(TResult result, SynchronizationStatus status,
                                    string errorMessage, int? errorCode = null)
        {

            // Changes are measured before the fields are overwritten; if nothing differs, no event
            // is raised.
            var resultChanged        = !EqualityComparer<TResult>.Default.Equals(result, this.Result);
            var statusChanged        = this.Status != status;
            var errorMessageChanged  = this.ErrorMessage != errorMessage;
            var errorCodeChanged     = this._errorCode != errorCode;

            this.Result       = result;
            this.Status       = status;
            this.ErrorMessage = errorMessage;
            this._errorCode    = errorCode;

            // Picks one event. A status change announces all properties. A result change announces
            // only Result, unless the error message or code changed too, in which case result plus
            // message gives all properties. Otherwise a message change alone names ErrorMessage,
            // and a code change alone names ErrorCode.
            if (statusChanged)
            {
                this.PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            }
            else if (resultChanged)
            {
                this.PropertyChanged?.Invoke(this, errorCodeChanged || errorMessageChanged ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs : new PropertyChangedEventArgs("Result"));
            }
            else if (errorMessageChanged)
            {
                this.PropertyChanged?.Invoke(this, errorCodeChanged ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs : WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
            }
            else if (errorCodeChanged)
            {
                this.PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorCodePropertyArgs);
            }
            
        }

        #endregion LiveResultPerContextView
    }
}
