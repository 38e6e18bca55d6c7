/*
 * Base class for an object whose field values come from a live query. A handler is attached once
 * through QueryHandler, which sizes the value array to the handler's field list. The handler then
 * pushes values through FieldsUpdatedCallback and FieldsResetCallback, and derived classes react
 * in OnFieldsUpdated and OnDownloadStatusChanged. Dispose passes disposal on to the handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    public abstract class LiveDynamicObjectBase : INotifyPropertyChanged, IDisposable
    {
        private int _disposeState;
        private DownloadStatus _downloadStatus;
        private IDynamicQueryHandler? _queryHandler;
        private FieldValue[]? _fieldValues;

        protected LiveDynamicObjectBase()
        {
            _downloadStatus = DownloadStatus.Waiting;
        }

        internal IDynamicQueryHandler? QueryHandler
        {
            get => _queryHandler;
            // Assign-once: null throws ArgumentNullException and a second assignment throws
            // InvalidOperationException. The array exists before OnInitialized runs, so derived
            // code can already read fields there.
            set
            {
                var newValue = value ?? throw new ArgumentNullException(nameof(QueryHandler)+":value");
                if(_queryHandler == null)
                {
                    _queryHandler = newValue;
                    _fieldValues = new FieldValue[newValue.QueryFields.Length];
                    OnInitialized();
                }
                else
                {
                    throw new InvalidOperationException("QueryHandler for LiveDynamicObjectBase has already been assigned.");
                }
            }
        }
        protected virtual void OnInitialized() { }
        protected ReadOnlyArray<string> QueryFields => _queryHandler is {} handler ? handler.QueryFields : default;
        protected FieldValue this[int fieldIndex] => _fieldValues.AssumeNotNull()[fieldIndex];
        /// <summary>
        /// Does a linear, ordinal, case-sensitive search of QueryFields, and the match position
        /// indexes the value array. LiveDynamicQueryResult lower-cases the names, so with fields
        /// {"bid", "ask"} the name "ask" returns the second value and "Ask" throws
        /// KeyNotFoundException.
        /// </summary>
        protected FieldValue this[string fieldName]
        {
            get
            {
                if(fieldName == null) { throw new ArgumentNullException(nameof(fieldName), "Field name cannot be null."); }
                var fields = QueryFields;
                for(int i = 0; i < fields.Length; i++)
                {
                    var fieldNameWithDollar = fields[i];
                    if(string.Equals(fieldName, fieldNameWithDollar))
                    {
                        return _fieldValues.AssumeNotNull()[i];
                    }
                }
                throw new System.Collections.Generic.KeyNotFoundException("Field " + fieldName + " not found.");
            }
        }

        protected SynchronizationContext? CapturedContext => _queryHandler is {} handler ? handler.CapturedContext : null;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected internal virtual void OnPropertyChanged(PropertyChangedEventArgs? args = null)
        {
            PropertyChanged?.Invoke(this, args ?? LiveDynamicObjectHelpers.AllPropertiesArgs);
        }

        public DownloadStatus DownloadStatus
        {
            get => _downloadStatus;
            // OnDownloadStatusChanged runs only on a real change. PropertyChanged is left to
            // LiveDynamicObjectHelpers.UpdateStatus.
            internal set
            {
                if(value != _downloadStatus)
                {
                    var oldValue = _downloadStatus;
                    _downloadStatus = value;
                    OnDownloadStatusChanged(oldValue, value);
                }
            }
        }

        public ErrorMessage? ErrorDescription { get; internal set; }

        protected virtual void OnDownloadStatusChanged(DownloadStatus oldValue, DownloadStatus newValue)
        {
        }

        /// <summary>
        /// Stores every value first, then passes the same update to OnFieldsUpdated once, so the
        /// hook sees all of them. An index outside the field list throws, and values written before
        /// it stay written.
        /// </summary>
        internal void FieldsUpdatedCallback(LiveDynamicQueryUpdate updatedFields)
        {
            foreach(var update in updatedFields)
            {
                var oldValue = _fieldValues.AssumeNotNull()[update.Index];
                AssertTypeConsistency(oldValue.Type, update.Value.Type);
                _fieldValues[update.Index] = update.Value;
            }
            OnFieldsUpdated(updatedFields);
        }
        [Conditional("DEBUG")]
        private static void AssertTypeConsistency(FieldType oldValueType, FieldType newValueType)
        {
        }

        /// <summary>
        /// Clears every field to Empty, but calls OnFieldsUpdated only if some field held a value.
        /// With [Empty, 5, Empty] the hook gets a full update of three Empty values; if every field
        /// is already Empty, the hook isn't called.
        /// </summary>
        internal void FieldsResetCallback()
        {
            bool anyFieldChanged = false;
            for(int i = 0; i < _fieldValues.AssumeNotNull().Length; i++)
            {
                anyFieldChanged |= !_fieldValues[i].IsEmpty;
                _fieldValues[i] = FieldValueConstants.Empty;
            }
            if(anyFieldChanged)
            {
                OnFieldsUpdated(GetFullUpdate());
            }
        }

        protected virtual void OnFieldsUpdated(LiveDynamicQueryUpdate updatedFields) { }
        /// <summary>
        /// Returns a copy, so later updates don't change what the caller holds. A zero-length array
        /// is returned as is, and before a handler is attached the result comes from null.
        /// </summary>
        protected ReadOnlyArray<FieldValue> GetCurrentValues()
        {
            var current = _fieldValues;
            if(current == null) { return (FieldValue[]?)null; }
            if(current.Length == 0) { return current; }
            var copy = new FieldValue[current.Length];
            Array.Copy(current, copy, current.Length);
            return copy;
        }
        protected LiveDynamicQueryUpdate GetFullUpdate()
        {
            return new LiveDynamicQueryUpdate(GetCurrentValues(), skipEmpty: false);
        }

        public bool IsDisposed => _disposeState > 0;
        protected bool IsDisposing => _disposeState == 1;
        ~LiveDynamicObjectBase()
        {
            Dispose(disposing: false);
        }
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        /// <summary>
        /// Acts only on an explicit Dispose of a live object; the finalizer path does nothing. The
        /// state is 1 while the hooks and the handler's Dispose run, then 2. The finally block sets
        /// 2 and suppresses finalization even if a hook throws, so repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if(disposing && _disposeState == 0)
            {
                try
                {
                    _disposeState = 1;
                    OnDisposing();
                    _queryHandler?.Dispose();
                    OnDisposed();
                }
                finally
                {
                    _disposeState = 2;
                    GC.SuppressFinalize(this);
                }
            }
        }

        protected virtual void OnDisposing() { }
        protected virtual void OnDisposed() { }
    }
}
