/*
 * Dialog where the user picks one futures root symbol and a field, checks that choice, fetches the
 * curve's expiration dates and returns the result to the code inserting a matrix table. Callers
 * open it through ShowInsertionDialog and read InsertionDialogResult, NumberOfRows,
 * ExpirationDates, SelectedSymbol and Description afterwards. RestoreState records the quotes
 * direction and column display, and the OK handler compares the current options against them.
 * Every add path resolves the symbol as a futures root and places it in a single-symbol model.
 * Changes to the selected symbol's field are copied into the static SelectedField store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;

using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using Ellevo.Connectivity.AvalancheClient;
using System.Linq;

namespace Storm.Ui
{
    [SuppressMessage( "Microsoft.Maintainability", "CA1506 : AvoidExcessiveClassCoupling", Justification = "TBD" )]
    public partial class InsertMatrixWindow : Window, ITableInserter
    {
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty OptionsProperty;
        public static readonly DependencyProperty IsSpreadMatrixProperty;
        public static readonly DependencyProperty DateDisplayModeProperty;

        /// <summary>
        /// Key in StoreKeys.Matrix under which SelectedField is kept.
        /// </summary>
        private const string __fieldSerializationName = "Field";

        /// <summary>
        /// DataSourceProperty is taken from SymbolBrowser.DataSourceProperty rather than registered
        /// fresh; the other three are registered under their CLR property names.
        /// </summary>
        static InsertMatrixWindow()
        {
            new PropertyHelper<InsertMatrixWindow>()
                .AddOwner( ref DataSourceProperty, SymbolBrowser.DataSourceProperty )
                .Register<IInsertQuoteOptions>( ref OptionsProperty, nameof( Options ) )
                .Register<bool>( ref IsSpreadMatrixProperty, nameof( IsSpreadMatrix ) )
                .Register<DateDisplayMode>( ref DateDisplayModeProperty, nameof( DateDisplayMode ) );
        }

        private IList<SelectedMatrixSymbol> _symbols = QuadeRex.Collections.EmptyArray<SelectedMatrixSymbol>.Instance;

        public InsertMatrixWindow( ConnectionSet connectionSet )
        {
            _connectionSet = connectionSet;
            InitializeComponent();
            // Set after InitializeComponent, so it is the default until RestoreState loads a saved
            // value.
            IsSpreadMatrix = true;
        }

        public InsertTableDialogResult ShowInsertionDialog()
        {
            // Preset so that closing the window without either button reports the X button; the OK
            // and Cancel handlers overwrite it before closing.
            InsertionDialogResult = InsertTableDialogResult.XButton;
            ShowDialog();
            return InsertionDialogResult;
        }

        public void RestoreState(string description)
        {
            // Options must be a MutualPreferences after loading, or the casts below throw
            // InvalidCastException.
            PropertyStore.Load( this, description );

            _oldDirection = ( (MutualPreferences)Options ).QuotesDirection;
            _oldColumnDisplay = ( (MutualPreferences)Options ).ColumnDisplay;
        }

        /// <summary>
        /// Unlike the string paths, this keeps the original SymbolData in the selected symbol;
        /// nothing happens without a data source that supports RootSymbolsFacet.
        /// </summary>
        public void AddSymbol(SymbolData symbol)
        {
            MarketConnection dataSource = DataSource;
            if( dataSource != null && dataSource.SupportsFacet<RootSymbolsFacet>() ) {
                SelectedMatrixSymbol selectedSymbol = new SelectedMatrixSymbol( dataSource.ResolveFuturesRoot( symbol.Symbol ), DataSource, symbol);             
                selectedSymbol.PropertyChanged += OnSelectedSymbolPropertyChanged;
                _symbolsModel.Symbol = selectedSymbol;
            }
        }     

        public MarketConnection DataSource
        {
            get => (MarketConnection)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        private void OnCancelButtonClicked(object sender, RoutedEventArgs e)
        {
            InsertionDialogResult = InsertTableDialogResult.CancelButton;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Every validation failure is raised as an ArgumentException and shown in the error popup,
        /// leaving the dialog open for correction.
        /// </summary>
        private void OnOkButtonClicked(object sender, RoutedEventArgs args)
        {
            try {
                // Only the first selected symbol becomes SelectedSymbol, but every selected symbol
                // must have a field spec, or the next check fails.
                if( _symbolSelector.SelectedSymbols.Count > 0 )
                    SelectedSymbol = (SelectedMatrixSymbol)_symbolSelector.SelectedSymbols[0];
                else
                    ExceptionHelpers.ThrowArgument( "At least one symbol must be specified." );

                var selectedSymbolWithoutFieldSelection = _symbolSelector.SelectedSymbols
                    .Cast<SelectedMatrixSymbol>()
                    .FirstOrDefault(s => !s.SelectedFieldSpec.HasValue);

                if( selectedSymbolWithoutFieldSelection != null ) {
                    ExceptionHelpers.ThrowArgument( "Symbol " + selectedSymbolWithoutFieldSelection.Leaf.Symbol + " does not have valid field selection." );
                }

                // A change in direction or column display since RestoreState marks the options
                // with FirstTime.
                if(_oldDirection != ((MutualPreferences)Options).QuotesDirection ||
                    _oldColumnDisplay != ((MutualPreferences)Options).ColumnDisplay) {
                    ((MutualPreferences)Options).FirstTime = true;
                }

                var window = new DateSeriesFetchProgressWindow( _connectionSet ) { Owner = this };
                window.FetchMatrixDates( new[] { SelectedSymbol } );
                // If the fetch window does not return true, the handler exits with no error shown
                // and the dialog stays open.
                if(!window.ShowDialog().GetValueOrDefault())
                    return;

                // The dates are counted before the zero check, so NumberOfRows and ExpirationDates
                // are already updated even when the check then fails.
                NumberOfRows = window.CurveDates.Count();
                _expirationDates = window.CurveDates;

                if(NumberOfRows == 0)
                    ExceptionHelpers.ThrowArgument( "There is no data for the chosen symbol." );

                // Description is captured only after every check passes, so a failed OK keeps the
                // previous value.
                Description = Utilities.SaveState( this );
            }
            catch(ArgumentException ex){
                _tbErrorText.Text = ex.Message;
                // With StaysOpen false, the popup closes when the user clicks outside it.
                _errorPopup.StaysOpen = false;
                _errorPopup.IsOpen = true;
                return;
            }

            InsertionDialogResult = InsertTableDialogResult.ConfirmButton;
            DialogResult = true;
            Close();
        }

        private IEnumerable<ForwardCurveDate> _expirationDates = new List<ForwardCurveDate>();

        private void AddSymbol( string symbol )
        {
            // Null or empty text from the selector or the recent list is ignored.
            if( string.IsNullOrEmpty( symbol ) )
                return;

            MarketConnection dataSource = DataSource;
            if( dataSource != null && dataSource.SupportsFacet<RootSymbolsFacet>() ) {
                var result = dataSource.ResolveFuturesRoot( symbol );
                AddResolvingSymbol( result );
            }
        }

        private void AddResolvingSymbol( SymbolResolutionResult result )
        {
            // The string and entity paths have no SymbolData, so none is passed here.
            var selectedSymbol = new SelectedMatrixSymbol( result, DataSource );
            selectedSymbol.PropertyChanged += OnSelectedSymbolPropertyChanged;
            // The model holds a single symbol, so each add replaces the one shown.
            _symbolsModel.Symbol = selectedSymbol;
        }

        public SingleSymbolModel<SelectedMatrixSymbol> SymbolsModel => _symbolsModel;

        private SingleSymbolModel<SelectedMatrixSymbol> _symbolsModel = new SingleSymbolModel<SelectedMatrixSymbol>();

        private void OnSelectedSymbolPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            var symbol = sender as SelectedMatrixSymbol;
            // Only SelectedField changes are mirrored, into the static store shared by every
            // instance.
            if( symbol != null && e.PropertyName == nameof(SelectedMatrixSymbol.SelectedField) )
                SelectedField = symbol.SelectedField;
        }

        private void OnOptionsPopupPreviewKeyDown( object sender, KeyEventArgs e )
        {
            if( e.Key == Key.Escape ) {
                e.Handled = true;
                _optionsPopup.IsOpen = false;
            }
        }

        private void OnSymbolOptionsPopupPreviewKeyDown( object sender, KeyEventArgs e )
        {
            if( e.Key == Key.Escape ) {
                e.Handled = true;
                // The handler closes whichever popup raised the event, so one handler can serve
                // several popups.
                var popup = sender as Popup;
                if( popup != null )
                    popup.IsOpen = false;
            }
        }

        private void OnSymbolsAdded( object sender, IReadOnlyList<SymbolEntity> symbols )
        {
            MarketConnection dataSource = DataSource;
            // When several symbols arrive at once, only the first is used.
            if( dataSource != null && dataSource.SupportsFacet<RootSymbolsFacet>() && symbols.Count > 0 ) {
                var result = dataSource.ResolveFuturesRoot( symbols[0] );
                AddResolvingSymbol( result );
            }
        }

        private void OnRecentSymbolClicked( object sender, FloatingSidebarItemClickedEventArgs e )
        {
            string symbol = e.DataItem as string;
            if( symbol != null )
                AddSymbol( symbol );
        }

        /// <summary>
        /// Static and backed by StoreKeys.Matrix, so the value is shared across windows; setting
        /// null or empty removes the key, and the getter then returns null.
        /// </summary>
        public static string SelectedField
        {
            get
            {
                if( StoreKeys.Matrix.TryGetValue( __fieldSerializationName, out string @field ) )
                    return @field;
                return null;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    StoreKeys.Matrix.SetValue(__fieldSerializationName, value);
                else
                    StoreKeys.Matrix.Remove(__fieldSerializationName);
            }
        }

        /// <summary>
        /// Apostrophes are stripped as they are typed, so "CL'Z" becomes "CLZ"; the caret index is
        /// saved first so it can be restored after the text is replaced.
        /// </summary>
        private void OnTextBoxTextChanged( object sender, TextChangedEventArgs e )
        {
            var textBox = e.Source as TextBox;
            if( textBox != null && textBox.Text.Contains( "'" ) ) {
                int caretIndex = textBox.CaretIndex;
                // The replaced text contains no apostrophe, so the TextChanged event this raises
                // does not change the text again.
                textBox.Text = textBox.Text.Replace( "'", string.Empty );
                textBox.CaretIndex = caretIndex;
            }
        }

        /// <summary>
        /// Options are saved as preferences, while the other Saveable members use the default save
        /// type.
        /// </summary>
        [Saveable(SaveType.Preferences)]
        public IInsertQuoteOptions Options
        {
            get => (IInsertQuoteOptions)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        [Saveable]
        public bool IsSpreadMatrix
        {
            get => (bool)GetValue(IsSpreadMatrixProperty);
            set => SetValue(IsSpreadMatrixProperty, value);
        }

        [Saveable]
        public DateDisplayMode DateDisplayMode
        {
            get => (DateDisplayMode)GetValue(DateDisplayModeProperty);
            set => SetValue(DateDisplayModeProperty, value);
        }

        public Worksheet Sheet { get; set; }
        /// <summary>
        /// Set on OK to the number of fetched curve dates.
        /// </summary>
        [Saveable]
        public int NumberOfRows { get; set; }

        /// <summary>
        /// Empty until an OK with at least one date succeeds.
        /// </summary>
        public IEnumerable<ForwardCurveDate> ExpirationDates => _expirationDates;

        public string Description { get; set; }

        public SelectedMatrixSymbol SelectedSymbol { get; set; }

        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        /// <summary>
        /// Passed to the date fetch window opened on OK.
        /// </summary>
        private readonly ConnectionSet _connectionSet;
        /// <summary>
        /// Handles symbols typed or chosen in the selector; they go through the string path.
        /// </summary>
        private void _symbolSelector_SymbolAdded( object sender, string symbol )
        {
            AddSymbol( symbol );
        }

        /// <summary>
        /// Snapshot taken in RestoreState that the OK handler compares against.
        /// </summary>
        private QuotesDirection _oldDirection;
        private ColumnDisplay _oldColumnDisplay;
    }
}
