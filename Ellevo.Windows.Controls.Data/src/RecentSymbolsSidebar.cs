/*
 * Shows the stored recent symbols in a floating sidebar, lets the user pin, unpin or delete them,
 * and writes those edits back to the store. When the data source changes, or on Refresh, it
 * rebuilds a visible list by resolving each stored name through the source's symbol search facet,
 * and it starts a new, empty list of deleted items. Pin toggles and deletions change only these
 * in-memory lists until UpdateRecentSymbolsStore sends them, together with the symbols just used,
 * to the store. Clicks on item buttons are caught at the item list, and a press and release on the
 * same item reports that item's symbol text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Threading.Tasks;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    public class RecentSymbolsSidebar : FloatingSidebar
    {
        static RecentSymbolsSidebar()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RecentSymbolsSidebar),
                new FrameworkPropertyMetadata(typeof(RecentSymbolsSidebar)));

            // DataSource reuses the symbol browser's property and adds a change callback. Symbols
            // and DeletedSymbols are read-only, so only this class can replace the collections it
            // exposes.
            PropertyHelper<RecentSymbolsSidebar>.New
                .AddOwner(ref DataSourceProperty,
                    SymbolBrowser.DataSourceProperty, OnDataSourceChanged)
                .RegisterReadOnly<ReadOnlyObservableCollection<RecentSymbol>>(ref SymbolsPropertyKey, "Symbols")
                .RegisterReadOnly<ReadOnlyObservableCollection<RecentSymbol>>(ref DeletedSymbolsPropertyKey, "DeletedSymbols");

            SymbolsProperty = SymbolsPropertyKey.DependencyProperty;
            DeletedSymbolsProperty = DeletedSymbolsPropertyKey.DependencyProperty;
        }

        /// <summary>
        /// Writable collections behind the read-only Symbols and DeletedSymbols. Both stay null
        /// until the first data source change.
        /// </summary>
        private ObservableCollection<RecentSymbol>? _symbols;
        private ObservableCollection<RecentSymbol>? _deletedSymbols;

        public static readonly DependencyProperty DataSourceProperty;

        public MarketConnection? DataSource
        {
            get => (MarketConnection?)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        private static readonly DependencyPropertyKey SymbolsPropertyKey;

        public static readonly DependencyProperty SymbolsProperty;

        public ReadOnlyObservableCollection<RecentSymbol>? Symbols
        {
            get => (ReadOnlyObservableCollection<RecentSymbol>)GetValue(SymbolsProperty);
            private set => SetValue(SymbolsPropertyKey, value);
        }

        private static readonly DependencyPropertyKey DeletedSymbolsPropertyKey;

        public static readonly DependencyProperty DeletedSymbolsProperty;

        public ReadOnlyObservableCollection<RecentSymbol>? DeletedSymbols
        {
            get => (ReadOnlyObservableCollection<RecentSymbol>)GetValue(DeletedSymbolsProperty);
            private set => SetValue(DeletedSymbolsPropertyKey, value);
        }

        /// <summary>
        /// Runs lazily and yields nothing without a data source or a symbol search facet. Pinned
        /// symbols come first, sorted by name, followed by unpinned ones in stored order.
        /// </summary>
        private IEnumerable<RecentSymbol> GetRecentSymbols()
        {
            if (DataSource is null)
                yield break;

            var facet = DataSource.AsFacet<SymbolSearchFacet>();

            if (facet is null)
                yield break;

            var allSymbols = RecentSymbols.GetRecentSymbols();
            var pinnedSymbols = allSymbols.Where(x => x.pinned).OrderBy(s => s.symbol);
            var freqSymbols = allSymbols.Where(x => !x.pinned);

            foreach (var cat in Enumerable.Concat(pinnedSymbols, freqSymbols))
            {
                var result = facet.Resolve(cat.symbol);
                var item = new SelectedRecentSymbol(result, cat.pinned);
                yield return item;
            }
        }

        public async Task UpdateRecentSymbolsStore(IEnumerable<string> recentSymbols)
        {
            try
            {
                // Before the first data source change both collections are null, so there is
                // nothing to send and the call does nothing.
                if (_symbols is not null && _deletedSymbols is not null)
                {
                    var frequent = recentSymbols
                        .Where(symbol => !string.IsNullOrEmpty(symbol))
                        .ToArray();

                    // Only items whose pin state differs from its loaded value are sent, so the
                    // store keeps the stored pin state of the rest. An item pinned and then
                    // unpinned again counts as unchanged.
                    var changedPinned = _symbols.Where(symbol => symbol.Pinned && symbol.Changed)
                        .Select(symbol => symbol.Leaf.Symbol).ToArray();

                    var changedUnpinned = _symbols.Where(symbol => !symbol.Pinned && symbol.Changed)
                        .Select(symbol => symbol.Leaf.Symbol).ToArray();

                    var deleted = _deletedSymbols.Select(symbol => symbol.Leaf.Symbol).ToArray();

                    await RecentSymbols.Save(frequent, changedPinned, changedUnpinned, deleted);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilding reloads from the store, so pin changes and deletions not yet sent through
        /// UpdateRecentSymbolsStore are discarded.
        /// </summary>
        public void Refresh()
        {
            if (DataSource.SupportsFacet<SymbolSearchFacet>())
            {
                OnDataSourceChanged(null, DataSource);
            }
            else
            {
                if (_symbols is not null)
                {
                    _symbols.Clear();
                }

                if (_deletedSymbols is not null)
                {
                    _deletedSymbols.Clear();
                }
            }
        }

        public override void OnApplyTemplate()
        {
            // The handler is removed from the old list before the base class applies the template,
            // and it is then attached to the list present afterwards. This way a re-applied
            // template does not leave two subscriptions, or one on a stale list.
            var listControl = ItemsListControl;

            if (listControl is not null)
            {
                listControl.RemoveHandler(ButtonBase.ClickEvent,
                    new RoutedEventHandler(OnSymbolItemButtonClick));
            }

            base.OnApplyTemplate();

            listControl = ItemsListControl;
            if (listControl is not null)
            {
                listControl.AddHandler(ButtonBase.ClickEvent,
                    new RoutedEventHandler(OnSymbolItemButtonClick));
            }
        }

        protected virtual void OnDataSourceChanged(MarketConnection? oldValue,
            MarketConnection? newValue)
        {
            // The ObservableCollection constructor enumerates the lazy sequence at once, so every
            // stored symbol is resolved during each rebuild.
            _symbols = new ObservableCollection<RecentSymbol>(GetRecentSymbols());
            Symbols = new ReadOnlyObservableCollection<RecentSymbol>(_symbols);
            _deletedSymbols = new ObservableCollection<RecentSymbol>();
            DeletedSymbols = new ReadOnlyObservableCollection<RecentSymbol>(_deletedSymbols);
        }

        protected virtual bool OnItemButtonClick(ButtonBase button)
        {
            if (button.GetDataContext() is RecentSymbol item)
            {
                switch (button.Name)
                {
                    // Deleting moves the item to the deleted list instead of discarding it, so
                    // UpdateRecentSymbolsStore can tell the store to remove it.
                    case "PART_DeleteButton":
                        {
                            _symbols?.Remove(item);
                            _deletedSymbols?.Add(item);
                            return true;
                        }
                    case "PART_PinSymbolButton":
                        {
                            item.Pinned = !item.Pinned;
                            return true;
                        }
                }
            }

            // Returning false for any other button leaves the click unhandled.
            return false;
        }

        private void OnSymbolItemButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender == ItemsListControl)
            {
                // Finds the clicked button by walking from the original source up to the list.
                var button = e.OriginalSourceOrVisualParent<ButtonBase>(ItemsListControl);
                if (button is not null)
                {
                    e.Handled = OnItemButtonClick(button);
                }
            }
        }

        protected override bool OnItemMouseDown(object? item)
        {
            _mouseDownSymbol = item as RecentSymbol;
            return _mouseDownSymbol is not null;
        }

        /// <summary>
        /// A release counts only when it lands on the same item object that was pressed. The
        /// recorded press is cleared in finally whatever the outcome, so an old press cannot pair
        /// with a later release.
        /// </summary>
        protected override bool OnItemMouseUp(object? item, out object? itemData)
        {
            itemData = null;

            try
            {
                if (_mouseDownSymbol is not null)
                {
                    if (item is RecentSymbol symbol)
                    {
                        if (ReferenceEquals(_mouseDownSymbol, symbol))
                        {
                            itemData = symbol.Leaf.Symbol;
                            return true;
                        }
                    }
                }

                return false;
            }
            finally
            {
                _mouseDownSymbol = null;
            }
        }


        private RecentSymbol? _mouseDownSymbol;

        private static void OnDataSourceChanged(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            ((RecentSymbolsSidebar)obj).OnDataSourceChanged(args.OldValue as MarketConnection,
                args.NewValue as MarketConnection);
        }
    }
}
