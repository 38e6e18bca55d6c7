using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Window = System.Windows.Window;

using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.Layout;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;

namespace Storm.Ui
{
    /// <summary>
    /// The option chain table's window: the underliers, the chain's fields and the number of strikes around the money.
    /// </summary>
    public partial class InsertOptionsWindow : Window, ITableInserter
    {
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty OptionsProperty;
        public static readonly DependencyProperty AtmCountProperty;

        static InsertOptionsWindow()
        {
            new PropertyHelper<InsertOptionsWindow>()
                .AddOwner( ref DataSourceProperty, SymbolBrowser.DataSourceProperty )
                .Register<IOptionChainPreferences>( ref OptionsProperty, nameof( Options ) )
                .Register<int>( ref AtmCountProperty, nameof( AtmCount ) );
        }

        private readonly SelectedSymbolsModel<SelectedOptionChainSymbol, SelectedOptionChainSymbol> _symbolsModel =
            new SelectedSymbolsModel<SelectedOptionChainSymbol, SelectedOptionChainSymbol>();

        public InsertOptionsWindow()
        {
            SelectedFields = new ObservableCollection<string>();
            InitializeComponent();
        }

        public InsertTableDialogResult ShowInsertionDialog()
        {
            InsertionDialogResult = InsertTableDialogResult.XButton;
            _fieldsList.ItemsSource = AllFields;
            foreach( var field in AllFields.Where( SelectedFields.Contains ) )
                _fieldsList.SelectedItems.Add( field );
            ShowDialog();
            return InsertionDialogResult;
        }

        public void RestoreState( string description )
        {
            PropertyStore.Load( this, description );
            if( ResultFields != null )
                SelectedFields = new ObservableCollection<string>( ResultFields );
        }

        public void AddSymbol( SelectedOptionChainSymbol symbol )
        {
            _symbolsModel.Add( symbol );
        }

        public MarketConnection DataSource
        {
            get => (MarketConnection)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        [Saveable(SaveType.Complex)]
        public IOptionChainPreferences Options
        {
            get => (IOptionChainPreferences)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        [Saveable]
        public int AtmCount
        {
            get => (int)GetValue(AtmCountProperty);
            set => SetValue(AtmCountProperty, value);
        }

        [Saveable]
        public int NumberOfResultLeafs { get; set; }

        [Saveable]
        public string[] ResultFields { get; set; }

        public ObservableCollection<string> SelectedFields { get; set; }

        public string[] AllFields { get; set; }

        public IEnumerable<SelectedOptionChainSymbol> ResultLeafs { get; private set; } = new List<SelectedOptionChainSymbol>();

        public OptionChainOptions OptionChainOptions { get; private set; }

        public SelectedSymbolsModel<SelectedOptionChainSymbol, SelectedOptionChainSymbol> SymbolsModel => _symbolsModel;

        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        private void AddSymbol( string symbol )
        {
            if( string.IsNullOrEmpty( symbol ) || DataSource == null )
                return;
            _symbolsModel.Add( new SelectedOptionChainSymbol( DataSource.Resolve( symbol ), DataSource ) );
        }

        private void OnRecentSymbolClicked( object sender, FloatingSidebarItemClickedEventArgs e )
        {
            if( e.DataItem is string symbol )
                AddSymbol( symbol );
        }

        private void OnSymbolAdded( object sender, string symbol )
        {
            AddSymbol( symbol );
        }

        private void OnSymbolsAdded( object sender, IReadOnlyList<SymbolEntity> symbols )
        {
            foreach( var symbol in symbols )
                AddSymbol( symbol.Expression );
        }

        private void OnCancelButtonClicked( object sender, RoutedEventArgs e )
        {
            InsertionDialogResult = InsertTableDialogResult.CancelButton;
            DialogResult = false;
            Close();
        }

        private void OnOkButtonClicked( object sender, RoutedEventArgs args )
        {
            try {
                var symbols = _symbolsModel.Symbols.ToList();
                if( symbols.Count == 0 )
                    ExceptionHelpers.ThrowArgument( "At least one symbol must be specified." );

                // the chain's fields keep the order of all fields
                SelectedFields = new ObservableCollection<string>( AllFields.Where( _fieldsList.SelectedItems.Contains ) );
                if( SelectedFields.Count == 0 )
                    ExceptionHelpers.ThrowArgument( "At least one field must be selected." );

                ResultLeafs = symbols;
                NumberOfResultLeafs = symbols.Count;
                ResultFields = SelectedFields.ToArray();
                OptionChainOptions = new OptionChainOptions { AtmCount = AtmCount, Description = Utilities.SaveState( this ) };
            }
            catch( ArgumentException ex ) {
                _tbErrorText.Text = ex.Message;
                _errorPopup.StaysOpen = false;
                _errorPopup.IsOpen = true;
                return;
            }

            InsertionDialogResult = InsertTableDialogResult.ConfirmButton;
            DialogResult = true;
            Close();
        }
    }
}
