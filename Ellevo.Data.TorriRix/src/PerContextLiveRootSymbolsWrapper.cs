using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The root symbols as seen from one synchronization context: the roots of the last update told there.
    /// </summary>
    internal sealed class PerContextLiveRootSymbolsWrapper : PerContextLiveObjectWrapper<LiveRootSymbols>, LiveRootSymbols
    {
        private ReadOnlyCollection<RootSymbolInfo> _roots;

        public PerContextLiveRootSymbolsWrapper(SyncContextKey context, LiveRootSymbols actual, Action onReleaseAction)
            : base(context, actual, onReleaseAction, true)
        {
        }

        public ReadOnlyCollection<RootSymbolInfo> Roots => _roots ?? new ReadOnlyCollection<RootSymbolInfo>(new List<RootSymbolInfo>());

        protected override void OnActualStateChanged(StateUpdateData stateUpdateData)
        {
            var data = (StateUpdate)stateUpdateData;
            if (data.Status == SynchronizationStatus.Stable)
                _roots = data.Roots;

            base.OnActualStateChanged(stateUpdateData);
        }

        protected override StateUpdateData MakeStatusUpdateData(string changedPropertyName) => new StateUpdate(Actual, changedPropertyName);

        private sealed class StateUpdate : StateUpdateData
        {
            public ReadOnlyCollection<RootSymbolInfo> Roots { get; }

            public StateUpdate(LiveRootSymbols actual, string changedPropertyName) : base(actual, changedPropertyName)
            {
                Roots = actual.Roots;
            }
        }
    }
}
