using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The root symbols (futures and option roots) the user can see, one per symbol, shared by reference count;
    /// proprietary roots only where the server set supports local symbols.
    /// </summary>
    internal sealed class LiveRootSymbolsImpl : RefCountedImpl, LiveRootSymbols
    {
        private readonly LiveList<RootSymbolTreeLeafImpl> _roots;
        private readonly DisposableLiveMap<string, Exchange> _enabledExchanges;

        public LiveRootSymbolsImpl(IAvalancheConnection connection, DisposableLiveMap<string, Exchange> enabledExchanges, bool localSymbolsSupported, Action onReleased)
            : base(onReleased)
        {
            _enabledExchanges = enabledExchanges;
            _roots = DefaultLiveList.FromQuery(() => RootQueries.GetRoots(connection, proprietary: localSymbolsSupported ? (bool?)null : false));
            _roots.PropertyChanged += OnRootsPropertyChanged;
        }

        public ReadOnlyCollection<RootSymbolInfo> Roots
        {
            get
            {
                if (Status != SynchronizationStatus.Stable)
                    return new ReadOnlyCollection<RootSymbolInfo>(new List<RootSymbolInfo>());

                var map = new Dictionary<string, RootSymbolTreeLeaf>();
                foreach (var root in _roots.Items.Where(root => root.Symbol != null))
                {
                    root.IsUserPermissioned = root.GetIsUserPermissioned(_enabledExchanges);
                    map[root.Symbol] = map.TryGetValue(root.Symbol, out var existingRoot)
                        ? RootSymbolHelpers.PreferDailySession(existingRoot, root)
                        : root;
                }
                return new ReadOnlyCollection<RootSymbolInfo>(map.Values.Cast<RootSymbolInfo>().ToList());
            }
        }

        public SynchronizationStatus Status => _roots.Status;

        public string ErrorMessage => _roots.ErrorMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnRootsPropertyChanged(object sender, PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

        protected override void OnReleased()
        {
            _roots.PropertyChanged -= OnRootsPropertyChanged;
            (_roots as IDisposable)?.Dispose();
            _enabledExchanges?.Dispose();
        }
    }
}
