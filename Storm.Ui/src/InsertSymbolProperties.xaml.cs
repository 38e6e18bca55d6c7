/*
 * A dialog that collects symbols and a set of switched-on properties and, when confirmed, packs
 * them into a SymbolPropertiesTableData for the caller. The constructor builds the model from the
 * market connection and the initial property names, then seeds it with the given symbols. Symbols
 * added later through the selector events go through the same model AddSymbols call.
 * ShowInsertionDialog runs the window modally and reports which control closed it, and closing the
 * window disposes the model. SymbolPropertiesPropertyModel holds one named on/off entry whose
 * changes notify bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace Storm.Ui
{
    /// <summary>
    /// Interaction logic for InsertSymbolProperties.xaml
    /// </summary>
    public partial class InsertSymbolProperties : ITableInserter
    {
        private readonly Storm.DataSource.ConnectionSet _connections;

        public static readonly DependencyProperty DataSourceProperty;
        private readonly InsertSymbolPropertiesModel _model;

        static InsertSymbolProperties()
        {
            // Adds this type as an owner of SymbolBrowser's DataSourceProperty instead of
            // registering a new one, and fills the static field through the ref argument.
            new PropertyHelper<InsertSymbolProperties>()
                .AddOwner(ref DataSourceProperty, SymbolBrowser.DataSourceProperty);
        }

        public InsertSymbolProperties(
            Storm.DataSource.ConnectionSet connections,
            IEnumerable<string> symbols,
            IEnumerable<string> properties, 
            Layout.QuotesDirection? direction
        ) {
            _connections = connections;
            _model = new InsertSymbolPropertiesModel(_connections.MarketConnection, properties);
            // A null direction leaves the model's own default direction in place.
            if (direction != null)
            {
                _model.QuotesDirection = (Layout.QuotesDirection) direction;
            }
            InitializeComponent();

            DataContext = _model;
            // DataSource must be set before the query below runs, because each
            // SelectedPropertiesSymbol is built with it.
            DataSource = _connections.MarketConnection;
            // Null and empty entries are dropped, so ["A", "", null] yields one symbol; the query
            // runs only when AddSymbols enumerates it.
            var symbolProperties = symbols
                .WhereNot(string.IsNullOrEmpty)
                .Select(s => new SelectedPropertiesSymbol(s, DataSource));
            
            _model.AddSymbols(symbolProperties);
        }

        public MarketConnection DataSource
        {
            get => (MarketConnection) GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public SymbolPropertiesTableData TableData { get; private set; }
        public bool KeepExistingFormatting => _model.KeepExistingFormatting;
        public Layout.QuotesDirection QuotesDirection => _model.QuotesDirection;
        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        public InsertTableDialogResult ShowInsertionDialog()
        {
            // Preset so that closing through the title bar, which runs neither button handler,
            // reports XButton; each button handler overwrites it before Close.
            InsertionDialogResult = InsertTableDialogResult.XButton;
            ShowDialog();
            return InsertionDialogResult;
        }
        
        private void OnCancelButtonClicked(object sender, RoutedEventArgs e)
        {
            InsertionDialogResult = InsertTableDialogResult.CancelButton;
            DialogResult = false;
            Close();
        }

        private void OnOkButtonClicked(object sender, RoutedEventArgs e)
        {
            // Without symbols the dialog stays open and only shows the error popup.
            if (!_model.SelectedSymbolsModel.HasSymbols)
            {
                ShowError("No symbols");
                return;
            }

            // Keeps the names of the entries whose On is true, in the model's property order.
            var selectedProperties = _model.Properties
                .Where(p => p.On)
                .Select(p => p.Name);

            TableData = new SymbolPropertiesTableData(
                selectedProperties,
                _model.SelectedSymbolsModel.Symbols.Select(s => (s.Symbol, s.SymbolProperties))
            );

            InsertionDialogResult = InsertTableDialogResult.ConfirmButton;
            DialogResult = true;
            Close();
        }

        private void ShowError(string message)
        {
            _okErrorText.Text = message;
            // With StaysOpen false, the popup closes when the user clicks outside it.
            _okErrorPopup.StaysOpen = false;
            _okErrorPopup.IsOpen = true;
        }

        private void AddSymbol(string symbol)
        {
            // Only the empty string is skipped here, unlike the constructor's null-or-empty
            // filter.
            if (symbol == "") return;
            SelectedPropertiesSymbol newProperties = new SelectedPropertiesSymbol(symbol, DataSource);
            _model.AddSymbols(newProperties.AsEnumerable());
        }

        private void OnRecentSymbolClicked(object sender, FloatingSidebarItemClickedEventArgs e)
        {
            _symbolSelector.OnRecentSymbolClicked(sender, e);
        }

        private void OnSymbolOptionsPopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marking the key as handled stops Escape from routing further, so only this popup
                // closes.
                e.Handled = true;
                if (sender is Popup popup)
                    popup.IsOpen = false;
            }
        }
        private void OnSelectedSymbolFolderClick(object sender, MouseEventArgs e)
        {
            _symbolSelector.OpenFolder(sender as FrameworkElement);
        }

        private void OnSymbolAdded(object sender, string symbol)
        {
            AddSymbol(symbol);
        }
        
        private void OnSymbolsAdded(object sender, IReadOnlyList<SymbolEntity> symbols)
        {
            // Reads the dependency property once, so the lazy lambda does not call GetValue for
            // every symbol.
            var dataSource = DataSource;
            var symbolProperties = symbols.Select(s => new SelectedPropertiesSymbol(s.Expression, dataSource));
            _model.AddSymbols(symbolProperties);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The model is owned by this dialog and released once the window has closed.
            _model.Dispose();
        }
        
        private void OnOptionsPopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _optionsPopup.IsOpen = false;
            }
        }
    }

    /// <summary>
    /// One named property entry with an on/off state, bindable through PropertyChanged.
    /// </summary>
    public sealed class SymbolPropertiesPropertyModel : INotifyPropertyChanged
    {
        private readonly string _name;
        private readonly Action _onChanged;
        private bool _on;

        public SymbolPropertiesPropertyModel(string name, bool on, Action onChanged)
        {
            _name = name;
            _on = on;
            _onChanged = onChanged;
        }

        public string Name => _name;

        public bool On
        {
            get => _on;
            set
            {
                // Notifies and calls the owner's callback only on a real change, so setting the
                // same value twice does nothing.
                if (_on != value)
                {
                    _on = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(On)));
                    _onChanged();
                }
            }
        }

        /// <summary>
        /// Same change check and notification as On, but without invoking _onChanged.
        /// </summary>
        internal void Set(bool on)
        {
            if (_on != on)
            {
                _on = on;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(On)));
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
