using System;
using System.Collections.Generic;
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
    /// The quote table's window: the symbols and the quote fields shown for them.
    /// </summary>
    public partial class InsertQuoteWindow : Window, ITableInserter
    {
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty OptionsProperty;

        static InsertQuoteWindow()
        {
            new PropertyHelper<InsertQuoteWindow>()
                .AddOwner( ref DataSourceProperty, SymbolBrowser.DataSourceProperty )
                .Register<IInsertQuoteOptions>( ref OptionsProperty, nameof( Options ) );
        }

        private readonly ConnectionSet _connectionSet;
        private readonly SelectedSymbolsModel<SelectedSymbol, ISelectedSymbol> _symbolsModel =
            new SelectedSymbolsModel<SelectedSymbol, ISelectedSymbol>();
        private readonly SymbolSettingsHelper<SelectedSymbol, ISelectedSymbol> _symbolSettingsHelper;

        internal InsertQuoteWindow( ConnectionSet connectionSet, IUserSettings settings, IDictionary<string, FieldSetDefaultFields> defaultFields )
        {
            _connectionSet = connectionSet;
            FieldsModel = new QuoteFieldsModel( defaultFields );
            _symbolsModel.CollectionChanged += ( sender, e ) => FieldsModel.SetSymbols( _symbolsModel.Symbols );
            _symbolSettingsHelper = new SymbolSettingsHelper<SelectedSymbol, ISelectedSymbol>( connectionSet, _symbolsModel, settings );
            InitializeComponent();
        }

        public InsertTableDialogResult ShowInsertionDialog()
        {
            InsertionDialogResult = InsertTableDialogResult.XButton;
            ShowDialog();
            return InsertionDialogResult;
        }

        public void RestoreState( string description )
        {
            PropertyStore.Load( this, description );
        }

        public void AddSymbols( IEnumerable<SelectedSymbol> symbols )
        {
            using( _symbolSettingsHelper.GetIgnoreNewSymbolsToken() )
                _symbolsModel.AddAll( symbols );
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
        public int NumberOfResultLeafs { get; set; }

        [Saveable]
        public string[] ResultFields { get; set; }

        public QuoteFieldsModel FieldsModel { get; }

        public IEnumerable<SelectedSymbol> ResultLeafs { get; private set; } = new List<SelectedSymbol>();

        public string Description { get; private set; }

        public SelectedSymbolsModel<SelectedSymbol, ISelectedSymbol> SymbolsModel => _symbolsModel;

        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        private void AddSymbol( string symbol )
        {
            if( string.IsNullOrEmpty( symbol ) || DataSource == null )
                return;
            _symbolsModel.Add( new SelectedSymbol( DataSource.Resolve( symbol ), DataSource, SymbolSelectionContext.Quote, null, null, null, null ) );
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

        private void OnFieldsButtonClicked( object sender, RoutedEventArgs e )
        {
            var window = new SelectQuoteFields( FieldsModel ) { Owner = this };
            if( window.ShowDialog().GetValueOrDefault() )
                FieldsModel.ResetSelectedFields( window.FieldsModel.SelectedFields.ToList() );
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
                var symbols = _symbolsModel.Symbols.ToArray();
                if( symbols.Length == 0 )
                    ExceptionHelpers.ThrowArgument( "At least one symbol must be specified." );
                if( !FieldsModel.SelectedFields.Any() )
                    ExceptionHelpers.ThrowArgument( "At least one field must be selected." );

                var window = new DateSeriesFetchProgressWindow( _connectionSet ) { Owner = this };
                window.FetchQuoteDetails( symbols, FieldsModel );
                if( !window.ShowDialog().GetValueOrDefault() )
                    return;

                ResultLeafs = symbols;
                NumberOfResultLeafs = symbols.Length;
                ResultFields = FieldsModel.SelectedFields.Select( f => f.Name ).ToArray();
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
