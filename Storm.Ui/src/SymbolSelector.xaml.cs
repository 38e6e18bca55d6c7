using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;

namespace Storm.Ui
{
    /// <summary>
    /// The symbol picker of the insert windows: a symbol browser whose picks are handed to the window
    /// (<see cref="SymbolAdded"/>, <see cref="SymbolsAdded"/>), the list of the window's <see cref="SelectedSymbolsModel"/>, where the highlighted
    /// symbols stand as one (<see cref="MergedSymbols"/>), and the buttons that act on them.
    /// </summary>
    public partial class SymbolSelector : UserControl
    {
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty SelectedSymbolsModelProperty;
        public static readonly DependencyProperty MergedSymbolsProperty;

        static SymbolSelector()
        {
            new PropertyHelper<SymbolSelector>()
                .AddOwner(ref DataSourceProperty, SymbolBrowser.DataSourceProperty)
                .Register<SelectedSymbolsModel>(ref SelectedSymbolsModelProperty, nameof(SelectedSymbolsModel))
                .Register<MergedSelectedSymbols>(ref MergedSymbolsProperty, nameof(MergedSymbols), MergedSelectedSymbols.Empty);
        }

        public SymbolSelector()
        {
            Resources.MergedDictionaries.Add(SymbolSelectorStyles.SharedInstance);
            InitializeComponent();
            CommandBindings.Add(new CommandBinding(SymbolSelectorCommands.RemoveSymbolCommand, (s, e) => SelectedSymbolsModel?.Remove(e.Parameter)));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, (s, e) => SelectedSymbolsModel?.Remove(null)));
            CommandBindings.Add(new CommandBinding(SymbolSelectorCommands.ClearSymbolsCommand, (s, e) => SelectedSymbolsModel?.ClearSymbols()));
            CommandBindings.Add(new CommandBinding(SymbolSelectorCommands.SelectAllCommand, (s, e) => SelectAll()));
        }

        /// <summary>
        /// A symbol picked in the browser, for the window to add.
        /// </summary>
        public event EventHandler<string> SymbolAdded;

        /// <summary>
        /// Symbols dragged from the browser onto the list, for the window to add.
        /// </summary>
        public event EventHandler<IReadOnlyList<SymbolEntity>> SymbolsAdded;

        public MarketConnection DataSource
        {
            get => (MarketConnection)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public SelectedSymbolsModel SelectedSymbolsModel
        {
            get => (SelectedSymbolsModel)GetValue(SelectedSymbolsModelProperty);
            set => SetValue(SelectedSymbolsModelProperty, value);
        }

        public MergedSelectedSymbols MergedSymbols
        {
            get => (MergedSelectedSymbols)GetValue(MergedSymbolsProperty);
            set => SetValue(MergedSymbolsProperty, value);
        }

        /// <summary>
        /// The symbols highlighted in the list.
        /// </summary>
        public IList SelectedSymbols => _symbolsList.SelectedItems;

        public void SelectAll() => _symbolsList.SelectAll();

        public ContentPresenter FindContentPresenterFor(object symbol)
        {
            return _symbolsList.ItemContainerGenerator.ContainerFromItem(symbol)?.FindVisualChild<ContentPresenter>();
        }

        /// <summary>
        /// Opens in the browser the folder that <paramref name="element"/> shows.
        /// </summary>
        public void OpenFolder(FrameworkElement element)
        {
            if (element?.DataContext is SymbolTreeFolder folder)
                _symbolBrowser.OpenFolder(folder);
        }

        public void OnRecentSymbolClicked(object sender, FloatingSidebarItemClickedEventArgs e)
        {
            if (e.DataItem is string symbol)
                SymbolAdded?.Invoke(this, symbol);
        }

        private void OnAddSymbolRequested(object sender, AddSymbolRequestedEventArgs e)
        {
            e.Handled = true;
            SymbolAdded?.Invoke(this, e.Symbol);
        }

        private void OnSymbolsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = SelectedSymbolsModel;
            model?.SetHighlightedSymbols(_symbolsList.SelectedItems);
            MergedSymbols = model?.HighlightedSymbol as MergedSelectedSymbols
                            ?? new MergedSelectedSymbols(DataSource, _symbolsList.SelectedItems.OfType<SelectedSymbolBase>());
        }

        private void OnSymbolsDrop(object sender, ItemsControlDragDropHelper.DropTargetDropEventArgs e)
        {
            if (e.SelfDrop)
            {
                SelectedSymbolsModel?.OnDrop(e);
            }
            else if (SymbolEntityConversions.IsCompatibleDataObject(e.Data))
            {
                e.Handled = true;
                SymbolsAdded?.Invoke(this, SymbolEntityConversions.GetCollectionFromDataObject(e.Data).ToList());
            }
        }
    }
}
