/*
 * Reference counting with an optional veto on release. A RefCount above zero means live, zero
 * means releasing and -1 means released. Dispose drops one reference and, on reaching zero, asks
 * the releasing callback whether to release now, handing it DoRelease so that release can run
 * later. ReleasingCallbacks offers ready-made callbacks that always allow or always prevent
 * immediate release.
 */
using System;
using System.Diagnostics;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    public static class ReleasingCallbacks
    {
        #region Singletons

        public static ReleasingCallback AllowRelease { get; } = new ReleasingCallback(disposeAction => true);
        public static ReleasingCallback PreventRelease { get; } = new ReleasingCallback(disposeAction => false);

        #endregion
    }

    public class RefCountedImpl : IRefCounted
    {
        protected RefCountedImpl(Action onReleasedAction, ReleasingCallback onReleasing = null, int startRefCount = 1)
        {
            _refCount = startRefCount;
            _onReleasedAction = onReleasedAction;
            _onReleasing = onReleasing;
        }

        public int RefCount => _refCount;
        protected bool IsReleasing => _refCount == 0;
        public bool IsReleased => _refCount < 0;

        private readonly Action _onReleasedAction;
        private readonly ReleasingCallback _onReleasing;

        public virtual void IncrementRefCount() { _refCount ++; }
        protected virtual void OnReleased() { }

        [Conditional("TRACE_REF_COUNTED")]
        protected virtual void IncrementedRefCount(int refCount) { }
        [Conditional("TRACE_REF_COUNTED")]
        protected virtual void DecrementedRefCount(int refCount) { }

        private System.Int32 _refCount = 1;

        private void DoRelease()
        {
            if (_refCount != 0) return; //Be sure to reject multiple calls to Release with RefCount == 0, that could be caused by multiple call of Release or IncrementRefCount/Release overloading errors.
            try
            {
                OnReleased();
                GC.SuppressFinalize(this);
            }
            finally
            {
                // Set in finally, so the object is marked released and the released action runs
                // even if OnReleased throws.
                _refCount = -1;
                _onReleasedAction?.Invoke();
            }
        }

        public void Dispose()
        {
            _refCount --;
            if (_refCount == 0)
            {
                // With no callback, release happens at once; a callback returning false leaves the
                // count at zero, and the DoRelease it was given can finish the release later.
                if (_onReleasing?.Invoke(DoRelease) ?? true)
                    DoRelease(); //If ReleasingCallback is not defined or it returns true then release object right now.
            }
        }

    }
}
