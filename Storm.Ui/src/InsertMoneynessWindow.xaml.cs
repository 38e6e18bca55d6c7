using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Window = System.Windows.Window;

using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;

namespace Storm.Ui
{
    /// <summary>
    /// The moneyness table's window: one futures root, the moneyness levels (in percent) and how many contracts to show.
    /// </summary>
    public partial class InsertMoneynessWindow : Window, ITableInserter
    {
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty OptionsProperty;
        public static readonly DependencyProperty ShowNumberOfContractsProperty;

        static InsertMoneynessWindow()
        {
            new PropertyHelper<InsertMoneynessWindow>()
                .AddOwner( ref DataSourceProperty, SymbolBrowser.DataSourceProperty )
                .Register<IInsertQuoteOptions>( ref OptionsProperty, nameof( Options ) )
                .Register<int>( ref ShowNumberOfContractsProperty, nameof( ShowNumberOfContracts ) );
        }

        private readonly ConnectionSet _connectionSet;
        private readonly SingleSymbolModel<SelectedMatrixSymbol> _symbolsModel = new SingleSymbolModel<SelectedMatrixSymbol>();
        private IEnumerable<MoneynessContract> _dates = new List<MoneynessContract>();

        public InsertMoneynessWindow( ConnectionSet connectionSet )
        {
            _connectionSet = connectionSet;
            SelectedFields = new ObservableCollection<string>();
            InitializeComponent();
        }

        public InsertTableDialogResult ShowInsertionDialog()
        {
            InsertionDialogResult = InsertTableDialogResult.XButton;
            _fieldsTextBox.Text = string.Join( ", ", SelectedFields );
            if( _symbolsModel.Symbol == null )
                AddSymbol( SymbolString );
            ShowDialog();
            return InsertionDialogResult;
        }

        public MarketConnection DataSource
        {
            get => (MarketConnection)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        [Saveable(SaveType.Preferences)]
        public IInsertQuoteOptions Options
        {
            get => (IInsertQuoteOptions)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        [Saveable]
        public string SymbolString { get; set; }

        [Saveable]
        public int ShowNumberOfContracts
        {
            get => (int)GetValue(ShowNumberOfContractsProperty);
            set => SetValue(ShowNumberOfContractsProperty, value);
        }

        [Saveable]
        public int NumberOfDates { get; set; }

        public ObservableCollection<string> SelectedFields { get; set; }

        public string[] ResultFields => SelectedFields.ToArray();

        public IEnumerable<MoneynessContract> Dates => _dates;

        public SelectedMatrixSymbol Symbol { get; private set; }

        public string Description { get; private set; }

        public SingleSymbolModel<SelectedMatrixSymbol> SymbolsModel => _symbolsModel;

        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        private void AddSymbol( string symbol )
        {
            if( string.IsNullOrEmpty( symbol ) )
                return;

            MarketConnection dataSource = DataSource;
            if( dataSource != null && dataSource.SupportsFacet<RootSymbolsFacet>() )
                _symbolsModel.Symbol = new SelectedMatrixSymbol( dataSource.ResolveFuturesRoot( symbol ), dataSource );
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
            if( symbols.Count > 0 )
                AddSymbol( symbols[0].Expression );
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
                Symbol = _symbolsModel.Symbol;
                if( Symbol == null )
                    ExceptionHelpers.ThrowArgument( "A symbol must be specified." );

                SelectedFields = new ObservableCollection<string>( _fieldsTextBox.Text
                    .Split( new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries ) );
                if( SelectedFields.Count == 0 )
                    ExceptionHelpers.ThrowArgument( "At least one moneyness level must be specified." );

                var window = new DateSeriesFetchProgressWindow( _connectionSet ) { Owner = this };
                window.FetchMoneynessdates( Symbol );
                if( !window.ShowDialog().GetValueOrDefault() )
                    return;

                _dates = ShowNumberOfContracts > 0
                    ? window.MoneynessDates.Take( ShowNumberOfContracts ).ToList()
                    : window.MoneynessDates.ToList();
                NumberOfDates = _dates.Count();

                if( NumberOfDates == 0 )
                    ExceptionHelpers.ThrowArgument( "There is no data for the chosen symbol." );

                SymbolString = Symbol.Leaf.Symbol;
                Description = Utilities.SaveState( this );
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
