using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Application = Microsoft.Office.Interop.Excel.Application;
using Window = System.Windows.Window;

using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;

namespace Storm.Ui
{
    /// <summary>
    /// The generic table's window: the table symbols and their fields, shown against the keys of the first one (or the
    /// keys the table already has).
    /// </summary>
    internal partial class InsertTableWindow : Window, ITableInserter
    {
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty PreferencesProperty;

        static InsertTableWindow()
        {
            new PropertyHelper<InsertTableWindow>()
                .AddOwner( ref DataSourceProperty, SymbolBrowser.DataSourceProperty )
                .Register<ITablePreferences>( ref PreferencesProperty, nameof( Preferences ) );
        }

        private readonly SelectedSymbolsModel<SelectedTableSymbol, ISelectedTableSymbol> _symbolsModel =
            new SelectedSymbolsModel<SelectedTableSymbol, ISelectedTableSymbol>();
        private string _keyField;
        private List<object> _keys;

        public InsertTableWindow( ConnectionSet connections, Application application )
            : this( connections, application, Enumerable.Empty<TableData.SymbolData>(), null, Enumerable.Empty<object>(), null )
        {
        }

        public InsertTableWindow( ConnectionSet connections, Application application, IEnumerable<TableData.SymbolData> formulas,
            string keyField, IEnumerable<object> keys, ITablePreferences preferences )
        {
            _keyField = keyField;
            _keys = keys.ToList();
            InitializeComponent();
            DataSource = connections.MarketConnection;
            Preferences = preferences;
            _symbolsModel.AddAll( formulas.Select( s => new SelectedTableSymbol( DataSource, s ) ) );
        }

        public static IEnumerable<KeyValuePair<string, EmptyTenorsFilter?>> GetIncludeEmptyTenorsOptions()
        {
            yield return new KeyValuePair<string, EmptyTenorsFilter?>( "Default", null );
            foreach( EmptyTenorsFilter filter in Enum.GetValues( typeof( EmptyTenorsFilter ) ) )
                if( filter != EmptyTenorsFilter.Default )
                    yield return new KeyValuePair<string, EmptyTenorsFilter?>( filter.ToString(), filter );
        }

        public InsertTableDialogResult ShowInsertionDialog()
        {
            InsertionDialogResult = InsertTableDialogResult.XButton;
            ShowDialog();
            return InsertionDialogResult;
        }

        public void ClearSymbols()
        {
            _symbolsModel.ClearSymbols();
        }

        public MarketConnection DataSource
        {
            get => (MarketConnection)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public ITablePreferences Preferences
        {
            get => (ITablePreferences)GetValue(PreferencesProperty);
            set => SetValue(PreferencesProperty, value);
        }

        public TableData TableData { get; private set; }

        public SelectedSymbolsModel<SelectedTableSymbol, ISelectedTableSymbol> SymbolsModel => _symbolsModel;

        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        private void AddSymbol( string symbol )
        {
            if( !string.IsNullOrEmpty( symbol ) && DataSource != null )
                _symbolsModel.Add( new SelectedTableSymbol( DataSource.Resolve( symbol ), DataSource ) );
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
            new TableFieldsSelectionWindow( new TableFieldsModel( _symbolsModel ) ) { Owner = this }.ShowDialog();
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
                var symbols = _symbolsModel.Symbols.Select( s => s.AsTableSymbolData() ).ToList();
                if( symbols.Count == 0 )
                    ExceptionHelpers.ThrowArgument( "At least one symbol must be specified." );
                if( symbols.All( s => s.Fields?.Any() != true ) )
                    ExceptionHelpers.ThrowArgument( "At least one field must be selected." );

                // a new table takes the keys of its first symbol's table
                if( _keys.Count == 0 ) {
                    var action = FetcherProgressWindow.Run( this, async ( progress, ct ) => {
                        using var table = DataSource.AsFacet<LiveTableFacet>().GetTable( new SingleSymbolEntity( symbols[0].Symbol ), null,
                            CurveVersionLabel.Final, false, symbols[0].IncludeEmptyTenors );
                        await table;
                        _keyField = table.GetKeyColumn();
                        _keys = Enumerable.Range( 0, table.Rows ).Select( table.GetRowKey ).ToList();
                    } );
                    switch( action ) {
                        case FetcherOperationResult.Error error:
                            throw error.Exception ?? new ArgumentException( "Failed to load data from the server." );
                        case FetcherOperationResult.Success _:
                            break;
                        default:
                            return;
                    }
                }

                var preferences = Preferences;
                TableData = new TableData( symbols, _keyField, _keys, preferences.QuotesDirection, preferences.IncludeInRefresh,
                    preferences.KeepExistingFormatting, preferences.BlanksStrategy, preferences.SkipWeekends );
            }
            catch( Exception ex ) {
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
