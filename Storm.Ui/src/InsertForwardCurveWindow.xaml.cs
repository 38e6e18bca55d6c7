using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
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
    /// The forward curve table's window: the futures roots, their curves' layout and the optional chart.
    /// </summary>
    public partial class InsertForwardCurveWindow : Window, ITableInserter
    {
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty OptionsProperty;
        public static readonly DependencyProperty ShowChartProperty;
        public static readonly DependencyProperty ChartTitleProperty;
        public static readonly DependencyProperty DisplayDatesProperty;
        public static readonly DependencyProperty CurveDatesInSeparateRowProperty;
        public static readonly DependencyProperty ShowLastSettleProperty;
        public static readonly DependencyProperty SkipWeekendsProperty;
        public static readonly DependencyProperty MaxNumOfRowsProperty;
        public static readonly DependencyProperty DateFormatTypeProperty;
        public static readonly DependencyProperty CustomDateFormatProperty;

        static InsertForwardCurveWindow()
        {
            new PropertyHelper<InsertForwardCurveWindow>()
                .AddOwner( ref DataSourceProperty, SymbolBrowser.DataSourceProperty )
                .Register<IInsertQuoteOptions>( ref OptionsProperty, nameof( Options ) )
                .Register<bool>( ref ShowChartProperty, nameof( ShowChart ) )
                .Register<string>( ref ChartTitleProperty, nameof( ChartTitle ) )
                .Register<bool>( ref DisplayDatesProperty, nameof( DisplayDates ) )
                .Register<bool>( ref CurveDatesInSeparateRowProperty, nameof( CurveDatesInSeparateRow ) )
                .Register<bool>( ref ShowLastSettleProperty, nameof( ShowLastSettle ) )
                .Register<bool>( ref SkipWeekendsProperty, nameof( SkipWeekends ) )
                .Register<int?>( ref MaxNumOfRowsProperty, nameof( MaxNumOfRows ) )
                .Register<CurveDateFormatType>( ref DateFormatTypeProperty, nameof( DateFormatType ) )
                .Register<string>( ref CustomDateFormatProperty, nameof( CustomDateFormat ) );
        }

        private readonly ConnectionSet _connectionSet;
        private readonly SelectedSymbolsModel<SelectedForwardCurveSymbol, SelectedForwardCurveSymbol> _symbolsModel =
            new SelectedSymbolsModel<SelectedForwardCurveSymbol, SelectedForwardCurveSymbol>();
        private IEnumerable<ForwardCurveDate> _expirationDates = new List<ForwardCurveDate>();
        private bool _generateTitle = true;

        public InsertForwardCurveWindow( ConnectionSet connectionSet )
        {
            _connectionSet = connectionSet;
            InitializeComponent();
            _dateFormatTypeComboBox.ItemsSource = Enum.GetValues( typeof( CurveDateFormatType ) );
            ShowChart = true;
            DisplayDates = true;
            SkipWeekends = true;
            DateFormatType = CurveDateFormatType.Long;
            CustomDateFormat = ForwardCurveInsertSettings.DefaultCurveDateFormat;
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
            (Options as IPropertyChangedNotifier)?.NotifyPropertyChanged( null );
        }

        public void AddSymbols( IEnumerable<(SymbolData Symbol, ICurveDate CurveDate, ICurveDate CurveDateTo)> symbols )
        {
            var dataSource = DataSource;
            _symbolsModel.AddAll( symbols.Select( s => new SelectedForwardCurveSymbol(
                dataSource.ResolveFuturesRoot( s.Symbol.Symbol ), dataSource, s.Symbol, s.CurveDate, s.CurveDateTo ) ) );
        }

        /// <summary>
        /// The chart's title as found on the sheet; a generic one is made again from the symbols.
        /// </summary>
        public void SetTitle( string title, bool isGeneric )
        {
            ChartTitle = title;
            _generateTitle = isGeneric;
        }

        /// <summary>
        /// Takes the number format of the curve dates found on the sheet.
        /// </summary>
        public void SetDateFormats( string format, string localFormat )
        {
            if( ExcelDateFormatting.IsLongDateFormat( format ) )
                DateFormatType = CurveDateFormatType.Long;
            else if( ExcelDateFormatting.IsShortDateFormat( format ) )
                DateFormatType = CurveDateFormatType.Short;
            else if( ExcelDateFormatting.IsYearMonthFormat( format ) )
                DateFormatType = CurveDateFormatType.YearMonth;
            else if( ExcelDateFormatting.IsMonthDayFormat( format ) )
                DateFormatType = CurveDateFormatType.MonthDay;
            else if( !string.IsNullOrEmpty( format ) ) {
                DateFormatType = CurveDateFormatType.Custom;
                CustomDateFormat = format;
            }
        }

        /// <summary>
        /// The number format of the curve dates, and its local form where Excel is to read it as such (else null).
        /// </summary>
        public (string Format, string LocalFormat) GetDateFormats()
        {
            switch( DateFormatType ) {
                case CurveDateFormatType.Short:
                    return (ExcelDateFormatting.InvariantShortDate, null);
                case CurveDateFormatType.YearMonth:
                    return (ExcelDateFormatting.InvariantYearMonth, null);
                case CurveDateFormatType.MonthDay:
                    return (ExcelDateFormatting.InvariantMonthDay, null);
                case CurveDateFormatType.Custom:
                    return (CustomDateFormat, null);
                default:
                    return (ExcelDateFormatting.GetLocalLongDateFormat(), ExcelDateFormatting.GetLocalLongDateFormat());
            }
        }

        /// <summary>
        /// Today's date in an Excel date format; throws when the format is not one.
        /// </summary>
        public static string FormatDate( string dateFormat )
        {
            if( !Regex.IsMatch( dateFormat ?? string.Empty, "[dmy]", RegexOptions.IgnoreCase ) )
                throw new FormatException( "A date format needs a day, month or year." );

            // Excel's day, month and year codes in .NET's letters
            var format = Regex.Replace( dateFormat, "d+|m+|y+", m => char.ToLowerInvariant( m.Value[0] ) == 'm'
                ? m.Value.ToUpperInvariant()
                : m.Value.ToLowerInvariant(), RegexOptions.IgnoreCase );
            return DateTime.Today.ToString( format, CultureInfo.CurrentCulture );
        }

        /// <summary>
        /// The value the symbols share, or the default when they differ (or there are none).
        /// </summary>
        public static TValue UniqueProperty<TSymbol, TValue>( IEnumerable<TSymbol> symbols, Func<TSymbol, TValue> property )
        {
            var values = symbols.Select( property ).Distinct().Take( 2 ).ToList();
            return values.Count == 1 ? values[0] : default;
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
        public bool ShowChart
        {
            get => (bool)GetValue(ShowChartProperty);
            set => SetValue(ShowChartProperty, value);
        }

        [Saveable]
        public string ChartName { get; set; }

        public string ChartTitle
        {
            get => (string)GetValue(ChartTitleProperty);
            set => SetValue(ChartTitleProperty, value);
        }

        [Saveable]
        public bool DisplayDates
        {
            get => (bool)GetValue(DisplayDatesProperty);
            set => SetValue(DisplayDatesProperty, value);
        }

        [Saveable]
        public bool CurveDatesInSeparateRow
        {
            get => (bool)GetValue(CurveDatesInSeparateRowProperty);
            set => SetValue(CurveDatesInSeparateRowProperty, value);
        }

        [Saveable]
        public bool ShowLastSettle
        {
            get => (bool)GetValue(ShowLastSettleProperty);
            set => SetValue(ShowLastSettleProperty, value);
        }

        [Saveable]
        public bool SkipWeekends
        {
            get => (bool)GetValue(SkipWeekendsProperty);
            set => SetValue(SkipWeekendsProperty, value);
        }

        [Saveable]
        public int? MaxNumOfRows
        {
            get => (int?)GetValue(MaxNumOfRowsProperty);
            set => SetValue(MaxNumOfRowsProperty, value);
        }

        [Saveable]
        public CurveDateFormatType DateFormatType
        {
            get => (CurveDateFormatType)GetValue(DateFormatTypeProperty);
            set => SetValue(DateFormatTypeProperty, value);
        }

        public string CustomDateFormat
        {
            get => (string)GetValue(CustomDateFormatProperty);
            set => SetValue(CustomDateFormatProperty, value);
        }

        [Saveable]
        public bool AutomaticallyDetectDateRanges { get; set; }

        [Saveable]
        public StaticDataBehavior StaticData { get; set; }

        [Saveable]
        public bool MarkStaticData { get; set; }

        [Saveable]
        public TimeSeriesOrder TimeSeriesOrder { get; set; }

        [Saveable]
        public BlanksStrategy BlanksStrategy { get; set; }

        [Saveable]
        public int NumberOfResultLeafs { get; set; }

        [Saveable]
        public int NumberOfRows { get; set; }

        public ChartEmptyValuesHandlingStrategy EmptyValuesHandlingStrategy { get; set; }

        public Worksheet Sheet { get; set; }

        public string Description { get; private set; }

        public IEnumerable<SelectedForwardCurveSymbol> Symbols { get; private set; } = new List<SelectedForwardCurveSymbol>();

        public IEnumerable<ForwardCurveDate> ExpirationDates => _expirationDates;

        public SelectedSymbolsModel<SelectedForwardCurveSymbol, SelectedForwardCurveSymbol> SymbolsModel => _symbolsModel;

        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        private void AddSymbol( string symbol )
        {
            MarketConnection dataSource = DataSource;
            if( !string.IsNullOrEmpty( symbol ) && dataSource != null && dataSource.SupportsFacet<RootSymbolsFacet>() )
                _symbolsModel.Add( new SelectedForwardCurveSymbol( dataSource.ResolveFuturesRoot( symbol ), dataSource ) );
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
                var symbols = _symbolsModel.Symbols.ToArray();
                if( symbols.Length == 0 )
                    ExceptionHelpers.ThrowArgument( "At least one symbol must be specified." );
                if( DateFormatType == CurveDateFormatType.Custom )
                    FormatDate( CustomDateFormat );

                IEnumerable<ForwardCurveDate> dates = null;
                var action = FetcherProgressWindow.Run( this, async ( progress, ct ) =>
                    dates = await new ForwardCurveFetcher( _connectionSet.IpcConnection, symbols, Options.TimeZoneDisplay, SkipWeekends )
                        .Start( progress, ct ) );
                switch( action ) {
                    case FetcherOperationResult.Error error:
                        throw error.Exception ?? new ArgumentException( "Failed to load data from the server." );
                    case FetcherOperationResult.Success _:
                        break;
                    default:
                        return;
                }

                _expirationDates = MaxNumOfRows is int max && max > 0 ? dates.Take( max ).ToList() : dates.ToList();
                NumberOfRows = _expirationDates.Count();
                if( NumberOfRows == 0 )
                    ExceptionHelpers.ThrowArgument( "There is no data for the chosen symbols." );

                Symbols = symbols;
                NumberOfResultLeafs = symbols.Length;
                if( ShowChart && ChartName == null )
                    ChartName = ChartInserter.NextChartName( Sheet );
                if( _generateTitle || string.IsNullOrEmpty( ChartTitle ) )
                    ChartTitle = ChartTitleUtils.MakeTitle( symbols.Select( s => s.Leaf.Symbol ) );

                Description = Utilities.SaveState( this );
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
