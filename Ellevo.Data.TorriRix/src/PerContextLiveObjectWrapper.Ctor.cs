using System;
using JetBrains.Annotations;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal abstract partial class PerContextLiveObjectWrapper<TLiveObj>
    {
        /// <summary>
        /// Shows <paramref name="actual"/> in <paramref name="context"/>: its changes are posted there. The wrapper
        /// holds a reference to it (taken here when <paramref name="incrementActualRefCount"/>), given back on release.
        /// </summary>
        protected PerContextLiveObjectWrapper([NotNull] SyncContextKey context, [NotNull] TLiveObj actual, Action onReleaseAction, bool incrementActualRefCount)
            : base(onReleaseAction)
        {
            SyncContext = context ?? throw new ArgumentNullException(nameof(context));
            Actual = actual ?? throw new ArgumentNullException(nameof(actual));
            _propertyChangedCallback = OnActualStateChangedStub;
            if (incrementActualRefCount)
                (actual as IRefCounted)?.IncrementRefCount();
            actual.PropertyChanged += OnActualPropertyChanged;
            OnActualStateChanged(MakeStatusUpdateData(null));
        }
    }
}
