/*
 * Exposes a live symbol-chain symbols object to one synchronization context by caching its lists.
 * MakeStatusUpdateData snapshots the actual object's Symbols and SymbolsInfo into a StateUpdate,
 * and OnActualStateChanged adopts that snapshot only when its status is Synchronized. In any other
 * status, readers keep the last synchronized lists.
 */
using System;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    class PerContextSymbolChainSymbolsWrapper : PerContextLiveObjectWrapper<LiveSymbolChainSymbols>, LiveSymbolChainSymbols
    {
        IReadOnlyListEx<SymbolEntity> _symbols;
        IReadOnlyListEx<ChainSymbolInfo> _symbolsInfo;

        public PerContextSymbolChainSymbolsWrapper(SyncContextKey context, LiveSymbolChainSymbols actual, Action onReleaseAction, bool incrementActualRefCount) :
            base(context, actual, onReleaseAction, incrementActualRefCount)
        {
        }

        /// <summary>
        /// Before the first synchronized update the fields are null, so callers get an empty list
        /// rather than null.
        /// </summary>
        public IReadOnlyListEx<SymbolEntity> Symbols => _symbols ?? EmptyReadOnlyCollectionEx<SymbolEntity>.Instance;

        public IReadOnlyListEx<ChainSymbolInfo> SymbolsInfo => _symbolsInfo ?? EmptyReadOnlyCollectionEx<ChainSymbolInfo>.Instance;

        protected override void OnActualStateChanged(StateUpdateData stateUpdateData)
        {
            // The cast assumes the update was built by MakeStatusUpdateData; any other
            // StateUpdateData subtype throws InvalidCastException.
            var data = (StateUpdate)stateUpdateData;

            if (data.Status == SynchronizationStatus.Synchronized)
            {
                _symbols = data.Symbols;
                _symbolsInfo = data.SymbolsInfo;
            }

            base.OnActualStateChanged(stateUpdateData);
        }

        protected override StateUpdateData MakeStatusUpdateData(string changedPropertyName)
        {
            return new StateUpdate(Actual, changedPropertyName);
        }

        private sealed class StateUpdate : StateUpdateData
        {
            public IReadOnlyListEx<SymbolEntity> Symbols { get; }
            public IReadOnlyListEx<ChainSymbolInfo> SymbolsInfo { get; }

            /// <summary>
            /// Reading both lists here fixes their values at the moment the update is created.
            /// </summary>
            public StateUpdate(LiveSymbolChainSymbols actual, string changedPropertyName) : 
                base(actual, changedPropertyName)
            {
                Symbols = actual.Symbols;
                SymbolsInfo = actual.SymbolsInfo;
            }
        }
    }
}
