/*
 * A WPF dialog that builds a list of curve-series symbols, a frequency, a date range and chart
 * options, fetches the data, and exposes the results through its public properties. Symbols arrive
 * from the selector events, the recent-symbols sidebar or AddSymbols, and each becomes a
 * SelectedCurveSeriesSymbol in SymbolsModel. That model's collection and property events drive the
 * frequency-mismatch warning and the automatic chart title. The joint date popups copy the
 * window-level CurveDateFrom/CurveDateTo onto the merged selection. OK runs a CurveSeriesFetcher
 * inside a progress window and, on success, stores SymbolsData, ExpirationDates and a saved-state
 * Description. RestoreState loads such a Description back and mirrors it into the _dateOptions
 * control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui
{
    public partial class InsertCurveSeriesWindow : Window, INotifyPropertyChanged, ITableInserter
    {
        /// <summary>
        /// Dependency property identifiers, all assigned in the static constructor through
        /// PropertyHelper; FrequencyProperty is registered read-only and written only through
        /// __frequencyPropertyKey.
        /// </summary>
        public static readonly DependencyProperty PreferencesProperty;
        public static readonly DependencyProperty FrequencyTypeProperty;
        public static readonly DependencyProperty CompressionProperty;
        public static readonly DependencyProperty NumberOfDatesProperty;
        public static readonly DependencyProperty NumberOfResultsProperty;
        public static readonly DependencyProperty WeekStartProperty;
        public static readonly DependencyProperty FrequencyProperty;
        public static readonly DependencyProperty DateFromProviderProperty;
        public static readonly DependencyProperty DateToProviderProperty;
        public static readonly DependencyProperty SelectionWarningProperty;
        public static readonly DependencyProperty CurveDateFromProperty;
        public static readonly DependencyProperty CurveDateToProperty;
        public static readonly DependencyProperty ShowChartProperty;
        public static readonly DependencyProperty ChartTitleProperty;
        public static readonly DependencyProperty ChartEmptyValuesHandlingStrategyProperty;

        /// <summary>
        /// Materialized into an array once, at type initialization, from the options
        /// InsertTableWindow provides.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, EmptyTenorsFilter?>> EmptyTenorFilterOptions { get; } =
            InsertTableWindow.GetIncludeEmptyTenorsOptions().ToArray();

        /// <summary>
        /// Yields exactly two strategies, Gaps then CompressTimeline, in that order on every
        /// enumeration.
        /// </summary>
        public static IEnumerable<BlanksStrategy> BlankCellsStrategies
        {
            get
            {
                yield return BlanksStrategy.Gaps;
                yield return BlanksStrategy.CompressTimeline;
            }
        }

        /// <summary>
        /// Key behind the private Frequency setter, so outside code can read the derived frequency
        /// but not set it.
        /// </summary>
        private static readonly DependencyPropertyKey __frequencyPropertyKey;
        private readonly ConnectionSet _connection;
        /// <summary>
        /// Set while GenerateTitle writes ChartTitle, so the resulting change callback does not
        /// treat the generated title as user input and switch automatic titling off.
        /// </summary>
        private bool _ignoreTitleChanges;
        /// <summary>
        /// Whether the chart title follows the symbol list: a blank title entered by the user turns
        /// it on, and any other text turns it off.
        /// </summary>
        private bool _setChartAutomatically;
        /// <summary>
        /// True while OnJointDateOpened seeds CurveDateFrom/CurveDateTo from the selection. The
        /// change callbacks check it so the seeded values are not written back onto every selected
        /// symbol.
        /// </summary>
        private bool _jointDatesChangingManually;
        /// <summary>
        /// Snapshots of the joint dates taken when a joint popup opens, compared by reference when
        /// it closes to decide whether anything must be applied.
        /// </summary>
        private ICurveDate _curveDateFromCopy;
        private ICurveDate _curveDateToCopy;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// FrequencyType, Compression and WeekStart share the OnFrequencyChanged callback, so a
        /// change to any of them recomputes Frequency. Only the two curve dates and ChartTitle have
        /// their own callbacks.
        /// </summary>
        static InsertCurveSeriesWindow()
        {
            new PropertyHelper<InsertCurveSeriesWindow>()
                .RegisterReadOnly<VeldeliaSymbolFrequency>(ref __frequencyPropertyKey, ref FrequencyProperty, nameof(Frequency))
                .Register<bool>(ref ShowChartProperty, nameof(ShowChart))
                .Register<string>(ref ChartTitleProperty, nameof(ChartTitle), new PropertyMetadata(OnChartTitleChanged))
                .Register<ICurveSeriesPreferences>(ref PreferencesProperty, nameof(Preferences))
                .Register<VeldeliaSymbolFrequencyType?>(ref FrequencyTypeProperty, nameof(FrequencyType), new PropertyMetadata(OnFrequencyChanged))
                .Register<int>(ref CompressionProperty, nameof(Compression), new PropertyMetadata(OnFrequencyChanged))
                .Register<int>(ref NumberOfDatesProperty, nameof(NumberOfDates))
                .Register<int>(ref NumberOfResultsProperty, nameof(NumberOfResults))
                .Register<VeldeliaWeeklyFrequencyDay?>(ref WeekStartProperty, nameof(WeekStart), new PropertyMetadata(OnFrequencyChanged))
                .Register<IDateTimeProvider>(ref DateFromProviderProperty, nameof(DateFromProvider))
                .Register<IDateTimeProvider>(ref DateToProviderProperty, nameof(DateToProvider))
                .Register<ChartEmptyValuesHandlingStrategy>(ref ChartEmptyValuesHandlingStrategyProperty, nameof(ChartEmptyValuesHandlingStrategy))
                .Register<string>(ref SelectionWarningProperty, nameof(SelectionWarning))
                .Register<ICurveDate>(ref CurveDateFromProperty, nameof(CurveDateFrom), new PropertyMetadata(OnCurveDateFromChanged))
                .Register<ICurveDate>(ref CurveDateToProperty, nameof(CurveDateTo), new PropertyMetadata(OnCurveDateToChanged));
        }

        /// <summary>
        /// Forwards to the instance handler; a new value that is not an ICurveDate arrives there as
        /// null.
        /// </summary>
        private static void OnCurveDateToChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((InsertCurveSeriesWindow) d).OnCurveDateToChanged(e.NewValue as ICurveDate);
        }

        private static void OnCurveDateFromChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((InsertCurveSeriesWindow) d).OnCurveDateFromChanged(e.NewValue as ICurveDate);
        }

        /// <summary>
        /// Throws when connections is null. SymbolsModel is created before InitializeComponent, so
        /// it already exists when the XAML content is built. The Compression and WeekStart defaults
        /// each fire OnFrequencyChanged, but FrequencyType is still null, so Frequency stays null.
        /// The model's handlers are attached last.
        /// </summary>
        public InsertCurveSeriesWindow(ConnectionSet connections)
        {
            ExceptionHelpers.ThrowIfNull(connections, nameof(connections));
            _connection = connections;
            SymbolsModel = new SelectedSymbolsModel<SelectedCurveSeriesSymbol, SelectedCurveSeriesSymbol>();
            InitializeComponent();
            Compression = 1;
            WeekStart = VeldeliaWeeklyFrequencyDay.Sunday;
            Preferences = new CurveSeriesPreferences();
            SymbolsModel.CollectionChanged += OnSymbolsModelCollectionChanged;
            SymbolsModel.SymbolPropertyChanged += OnSymbolPropertyChanged;
        }

        /// <summary>
        /// The result is preset to XButton, and only the OK and Cancel handlers overwrite it, so
        /// closing the window any other way reports XButton. ShowDialog blocks until the window
        /// closes.
        /// </summary>
        public InsertTableDialogResult ShowInsertionDialog()
        {
            InsertionDialogResult = InsertTableDialogResult.XButton;
            ShowDialog();
            return InsertionDialogResult;
        }

        /// <summary>
        /// Copies the new joint start date onto each symbol of the merged selection. ToList means
        /// the loop runs over a copy of the selection rather than the live sequence.
        /// </summary>
        private void OnCurveDateFromChanged(ICurveDate newDateFrom)
        {
            if (_jointDatesChangingManually)
                return;
            foreach (var symbol in _symbolSelector.MergedSymbols.SelectedSymbols.Cast<SelectedCurveSeriesSymbol>().ToList())
                symbol.CurveDateFrom = newDateFrom;
        }

        private void OnCurveDateToChanged(ICurveDate newDateTo)
        {
            if (_jointDatesChangingManually)
                return;
            foreach (var symbol in _symbolSelector.MergedSymbols.SelectedSymbols.Cast<SelectedCurveSeriesSymbol>().ToList())
                symbol.CurveDateTo = newDateTo;
        }

        /// <summary>
        /// Re-checks the mismatch warning only when a symbol's synchronization status or native
        /// frequency changes, the two inputs the check reads.
        /// </summary>
        private void OnSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, true) ||
                e.PropertyName == nameof(SelectedCurveSeriesSymbol.NativeFrequency))
                ShowFrequencyMismatchWarningIfNecessary();
        }

        /// <summary>
        /// The warning applies only while no explicit frequency is chosen. Example: native
        /// frequencies [A, A, B] among Stable symbols: each later element is compared with the
        /// first, and B differs, so the warning is shown. An empty or single-element sequence gives
        /// no warning.
        /// </summary>
        private void ShowFrequencyMismatchWarningIfNecessary()
        {
            bool FrequenciesMismatch(IEnumerable<VeldeliaSymbolFrequency> frequencies)
            {
                using (var enumerator = frequencies.GetEnumerator())
                {
                    if (!enumerator.MoveNext())
                        return false;
                    var prev = enumerator.Current;
                    while (enumerator.MoveNext())
                    {
                        if (prev != enumerator.Current)
                            return true;
                    }

                    return false;
                }
            }
            // Only symbols whose status is Stable take part, so symbols still loading do not
            // trigger the warning.
            if (Frequency == null)
            {
                var symbolFrequencies = SymbolsModel.Symbols.Where(s => s.Status == SynchronizationStatus.Stable)
                    .Select(s => s.NativeFrequency);
                SelectionWarning = FrequenciesMismatch(symbolFrequencies)
                    ? "Multiple symbols with mismatching frequencies detected. Dates from the first symbol will be used."
                    : null;
                return;
            }
            // With an explicit Frequency set, OnOkClicked passes that frequency to the fetcher,
            // and the warning is cleared.
            SelectionWarning = null;
        }

        /// <summary>
        /// Any add or remove re-evaluates the warning and, while automatic titling is on, rebuilds
        /// the title from the new symbol list.
        /// </summary>
        private void OnSymbolsModelCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ShowFrequencyMismatchWarningIfNecessary();
            if (SetChartAutomatically)
                GenerateTitle();
        }


        public SelectedSymbolsModel<SelectedCurveSeriesSymbol, SelectedCurveSeriesSymbol> SymbolsModel { get; }

        #region properties corresponding to dependency ones

        public string ChartTitle
        {
            get => (string) GetValue(ChartTitleProperty);
            set => SetValue(ChartTitleProperty, value);
        }

        public ChartEmptyValuesHandlingStrategy ChartEmptyValuesHandlingStrategy
        {
            get => (ChartEmptyValuesHandlingStrategy) GetValue(ChartEmptyValuesHandlingStrategyProperty);
            set => SetValue(ChartEmptyValuesHandlingStrategyProperty, value);
        }

        public string SelectionWarning
        {
            get => (string) GetValue(SelectionWarningProperty);
            private set => SetValue(SelectionWarningProperty, value);
        }

        public ICurveDate CurveDateFrom
        {
            get => (ICurveDate) GetValue(CurveDateFromProperty);
            set => SetValue(CurveDateFromProperty, value);
        }

        public ICurveDate CurveDateTo
        {
            get => (ICurveDate) GetValue(CurveDateToProperty);
            set => SetValue(CurveDateToProperty, value);
        }

        /// <summary>
        /// Only an actual change acts. Switching it on regenerates the title at once from the
        /// current symbols.
        /// </summary>
        public bool SetChartAutomatically
        {
            get => _setChartAutomatically;
            set
            {
                if (_setChartAutomatically != value)
                {
                    _setChartAutomatically = value;
                    if (_setChartAutomatically)
                        GenerateTitle();
                }
            }
        }

        /// <summary>
        /// Properties marked Saveable are the ones Utilities.SaveState writes into Description and
        /// PropertyStore.Load reads back in RestoreState.
        /// </summary>
        [Saveable(SaveType.PreferredMerge)]
        public bool ShowChart
        {
            get => (bool) GetValue(ShowChartProperty);
            set => SetValue(ShowChartProperty, value);
        }

        [Saveable(SaveType.PreferredMerge)]
        public string ChartName { get; set; }
        [Saveable(SaveType.PreferredMerge)]
        public VeldeliaSymbolFrequencyType? FrequencyType
        {
            get => (VeldeliaSymbolFrequencyType?) GetValue(FrequencyTypeProperty);
            set => SetValue(FrequencyTypeProperty, value);
        }

        [Saveable(SaveType.PreferredMerge)]
        public int Compression
        {
            get => (int) GetValue(CompressionProperty);
            set => SetValue(CompressionProperty, value);
        }

        [Saveable(SaveType.PreferredMerge)]
        public VeldeliaWeeklyFrequencyDay? WeekStart
        {
            get => (VeldeliaWeeklyFrequencyDay?) GetValue(WeekStartProperty);
            set => SetValue(WeekStartProperty, value);
        }

        [Saveable(SaveType.PreferredMerge)]
        public int NumberOfDates
        {
            get => (int) GetValue(NumberOfDatesProperty);
            set => SetValue(NumberOfDatesProperty, value);
        }

        [Saveable(SaveType.PreferredMerge)]
        public int NumberOfResults
        {
            get => (int) GetValue(NumberOfResultsProperty);
            set => SetValue(NumberOfResultsProperty, value);
        }

        [Saveable(SaveType.PreferredReplace)]
        public ICurveSeriesPreferences Preferences
        {
            get => (ICurveSeriesPreferences) GetValue(PreferencesProperty);
            set => SetValue(PreferencesProperty, value);
        }

        public IDateTimeProvider DateFromProvider
        {
            get => (IDateTimeProvider) GetValue(DateFromProviderProperty);
            set => SetValue(DateFromProviderProperty, value);
        }

        public IDateTimeProvider DateToProvider
        {
            get => (IDateTimeProvider) GetValue(DateToProviderProperty);
            set => SetValue(DateToProviderProperty, value);
        }

        /// <summary>
        /// Filled in OnOkClicked from DateFromProvider: a cell reference together with that cell's
        /// current value, or a static value with no cell.
        /// </summary>
        [Saveable(SaveType.PreferredMerge)]
        public string DateFromCell { get; set; }

        [Saveable(SaveType.PreferredMerge)]
        public string DateToCell { get; set; }

        [Saveable(SaveType.PreferredMerge)]
        public DateTime? DateFrom { get; set; }

        [Saveable(SaveType.PreferredMerge)]
        public DateTime? DateTo { get; set; }
        #endregion

        /// <summary>
        /// Description, ExpirationDates and SymbolsData are assigned only inside OnOkClicked,
        /// during a successful fetch.
        /// </summary>
        public string Description { get; private set; }
        public Worksheet Sheet { get; set; }
        public MarketConnection DataSource => _connection.MarketConnection;
        public bool FirstTime { get; set; }
        public ExpirationDatesData ExpirationDates { get; private set; }
        public IEnumerable<CurveSeriesSymbolData> SymbolsData { get; private set; }
        
        /// <summary>
        /// Derived in OnFrequencyChanged from FrequencyType, Compression and WeekStart; it is null
        /// whenever FrequencyType is null.
        /// </summary>
        public VeldeliaSymbolFrequency Frequency
        {
            get => (VeldeliaSymbolFrequency) GetValue(FrequencyProperty);
            private set => SetValue(__frequencyPropertyKey, value);
        }
        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        /// <summary>
        /// Tree filter: a branch passes when its TableSupported is true, a root symbol passes only
        /// when its text starts with the literal prefix tested, and any other item is rejected.
        /// </summary>
        public static Func<object, bool> Filter
        {
            get { return FilterImpl; }
        }

        private static bool FilterImpl(object item)
        {
            switch (item)
            {
                case SymbolTreeBranch branch:
                    return branch.TableSupported;
                case RootSymbolInfo _symbol:
                    return _symbol.Symbol.StartsWith("#DG") || _symbol.Symbol.StartsWith("#DG");
                default:
                    return false;
            }
        }

        private static void OnChartTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((InsertCurveSeriesWindow) d).OnChartTitleChanged(e.NewValue as string);
        }

        /// <summary>
        /// Example: FrequencyType set, Compression 1, WeekStart null gives a frequency built with
        /// compression 1 and the Sunday fallback. The warning is then re-checked, because a null
        /// versus non-null Frequency decides whether it applies.
        /// </summary>
        private static void OnFrequencyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (InsertCurveSeriesWindow) d;
            window.Frequency = window.FrequencyType != null
                ? new VeldeliaSymbolFrequency(window.FrequencyType.Value, window.Compression,
                    window.WeekStart ?? VeldeliaWeeklyFrequencyDay.Sunday)
                : null;
            window.ShowFrequencyMismatchWarningIfNecessary();
        }

        /// <summary>
        /// Each tuple is resolved to its futures root through the market connection and keeps its
        /// own date range. The lazy Select is enumerated by the single AddAll call.
        /// </summary>
        public void AddSymbols(IEnumerable<(SymbolData Symbol, ICurveDate CurveDateFrom, ICurveDate CurveDateTo)> symbols)
        {
            var connections = _connection.MarketConnection;
            var selectedSymbols = symbols.Select(s => new SelectedCurveSeriesSymbol(_connection,
                connections.ResolveFuturesRoot(s.Symbol.Symbol), s.Symbol, s.CurveDateFrom, s.CurveDateTo));
            SymbolsModel.AddAll(selectedSymbols);
        }

        #region Chart settings
        /// <summary>
        /// Titles that GenerateTitle writes are ignored here. Otherwise a null, empty or whitespace
        /// title switches automatic titling on, and anything else switches it off.
        /// </summary>
        private void OnChartTitleChanged(string newValue)
        {
            if (!_ignoreTitleChanges)
                SetChartAutomatically = string.IsNullOrWhiteSpace(newValue);
        }

        /// <summary>
        /// The flag brackets the assignment so the ChartTitle change callback sees it set.
        /// </summary>
        private void GenerateTitle()
        {
            _ignoreTitleChanges = true;
            ChartTitle = ChartTitleUtils.MakeTitle(SymbolsModel.Symbols.Select(m => m.Leaf.Symbol));
            _ignoreTitleChanges = false;
        }
        #endregion

        #region Selected symbols
        /// <summary>
        /// Snapshots the joint dates so OnJointCurveDateRangePopupClosed can tell whether they were
        /// replaced.
        /// </summary>
        private void OnJointCurveDateRangePopupOpened(object sender, EventArgs e)
        {
            _curveDateFromCopy = CurveDateFrom;
            _curveDateToCopy = CurveDateTo;
        }
        
        /// <summary>
        /// Marks the event handled and rebuilds MergedSymbols from the current list selection, so
        /// later joint date edits target exactly the selected symbols.
        /// </summary>
        private void OnSelectedSymbolsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            var selected = _symbolSelector.SelectedSymbols.Cast<SelectedSymbolBase>().ToReadOnlyArray();
            _symbolSelector.MergedSymbols = new MergedSelectedSymbols(DataSource, selected);
        }

        /// <summary>
        /// Applies pending date-range changes to the merged symbols only when either joint date
        /// object was replaced after the popup opened. The test is by reference, so a new but equal
        /// object still counts as a change.
        /// </summary>
        private void OnJointCurveDateRangePopupClosed(object sender, EventArgs e)
        {
            var symbols = _symbolSelector.MergedSymbols.SelectedSymbols.Cast<SelectedCurveSeriesSymbol>();
            if (!ReferenceEquals(_curveDateFromCopy, CurveDateFrom) || !ReferenceEquals(_curveDateToCopy, CurveDateTo))
                symbols.Iter(s => s.ApplyDateRangeChanges());
        }

        /// <summary>
        /// The symbol comes from the sender's DataContext. Senders that are not FrameworkElements,
        /// or whose context is another type, are ignored.
        /// </summary>
        private void OnCurveDateRangeOptionsPopupClosed(object sender, EventArgs e)
        {
            var owner = sender as FrameworkElement;
            if (owner != null)
            {
                if (owner.DataContext is SelectedCurveSeriesSymbol leaf)
                    leaf.ApplyDateRangeChanges();
            }
        }

        /// <summary>
        /// Seeds the joint dates from the selected symbols through
        /// InsertForwardCurveWindow.UniqueProperty while the flag blocks write-back. The snapshots
        /// are set to the same objects, so closing without edits applies nothing. The finally block
        /// resets the flag even if seeding throws.
        /// </summary>
        private void OnJointDateOpened(object sender, EventArgs e)
        {
            try
            {
                _jointDatesChangingManually = true;
                var symbols = _symbolSelector.SelectedSymbols.Cast<SelectedCurveSeriesSymbol>();
                _curveDateFromCopy = CurveDateFrom = InsertForwardCurveWindow.UniqueProperty(symbols, s => s.CurveDateFrom);
                _curveDateToCopy = CurveDateTo = InsertForwardCurveWindow.UniqueProperty(symbols, s => s.CurveDateTo);
            }
            finally
            {
                _jointDatesChangingManually = false;
            }
        }
        #endregion

        #region Preview key down
        /// <summary>
        /// Escape closes the data options popup and is marked handled, so the key goes no further.
        /// </summary>
        private void OnOptionsPopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _dataPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Same as the data popup handler, for the chart settings popup.
        /// </summary>
        private void OnChartSettingsPopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _chartSettingsPopup.IsOpen = false;
            }
        }
        #endregion
        #region Add symbol

        /// <summary>
        /// Only string data items are added; other item types are ignored.
        /// </summary>
        private void OnRecentSymbolClicked(object sender, FloatingSidebarItemClickedEventArgs e)
        {
            if (e.DataItem is string symbol)
                AddSymbol(symbol);
        }

        /// <summary>
        /// Null or whitespace names are skipped. Otherwise the name is resolved to its futures root
        /// and added as a single symbol.
        /// </summary>
        private void AddSymbol(string symbolName)
        {
            if (String.IsNullOrWhiteSpace(symbolName))
                return;
            SelectedCurveSeriesSymbol selected = new SelectedCurveSeriesSymbol(_connection, Resolve(symbolName));
            SymbolsModel.Add(selected);
        }

        private SymbolResolutionResult Resolve(string symbolName)
        {
            return DataSource.ResolveFuturesRoot(new SingleSymbolEntity(symbolName));
        }

        #endregion
        #region OK / Cancel click

        /// <summary>
        /// The steps run in order: count results, capture the date sources, assign a chart name,
        /// fetch, then publish outputs. Any exception is shown in the error popup, and the window
        /// stays open.
        /// </summary>
        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            // An empty or null message falls back to the generic text. StaysOpen is false, so the
            // popup closes when the user clicks elsewhere.
            void ShowError(string msg)
            {
                if (String.IsNullOrEmpty(msg))
                    msg = "Unable to submit this table. Try changing table options and submitting again.";
                _tbErrorText.Text = msg;
                _errorPopup.StaysOpen = false;
                _errorPopup.IsOpen = true;
            }

            try
            {
                var symbols = SymbolsModel.Symbols.ToArray();
                // Total curve dates across all symbols. Example: two symbols with 3 and 5 dates
                // give 8.
                NumberOfResults = symbols.Sum(s => s.GetCurveDates(false).Count());
                (string CellRef, DateTime? Value) ToCellOrValue(IDateTimeProvider provider)
                {
                    // A cell-reference provider yields its reference and current value, and a
                    // static provider yields only its value. Any other provider, including null,
                    // which matches no type pattern, yields (null, null).
                    switch (provider)
                    {
                        case ExcelCellReference cell:
                            return (cell.CellReference, cell.Value);
                        case StaticDateTime staticValue:
                            return (null, staticValue.Value);
                        default:
                            return (null, null);
                    }
                }

                (DateFromCell, DateFrom) = ToCellOrValue(DateFromProvider);
                (DateToCell, DateTo) = ToCellOrValue(DateToProvider);

                // A name is drawn only when none is set, so a name restored from saved state is
                // kept.
                if (ChartName == null && ShowChart)
                    ChartName = ChartInserter.NextChartName(Sheet);

                // The bounds are cut to their Date part. A null provider or value gives a null
                // bound. The time-zone display and weekend skipping come from Preferences.
                var action = FetcherProgressWindow.Run(this, async (progress, ct) =>
                {
                    var fetcher = new CurveSeriesFetcher(_connection, Frequency, symbols,
                        Preferences.TimeZoneDisplay, true, Preferences.SkipWeekends,
                        (Date?)DateFromProvider?.Value?.Date, (Date?)DateToProvider?.Value?.Date);
                    SymbolsData = await fetcher.Start(progress, ct);
                    ExpirationDates = fetcher.ExpirationDates;
                });
                // An error result is rethrown, with a generic ArgumentException if it carries
                // none, so the catch blocks below display it. Any result other than Error or
                // Success leaves the window open with nothing changed.
                switch (action)
                {
                    case FetcherOperationResult.Error error:
                        throw error.Exception ?? new ArgumentException("Failed to load data from the server.");
                    case FetcherOperationResult.Success _:
                        // NumberOfDates is set before SaveState, so the saved Description includes
                        // it.
                        NumberOfDates = ExpirationDates.Count;
                        Description = Utilities.SaveState(this);
                        InsertionDialogResult = InsertTableDialogResult.ConfirmButton;
                        DialogResult = true;
                        Close();
                        break;
                }
            }
            catch (AggregateException eAggregation)
            {
                ShowError(eAggregation.Message);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Sets the Cancel result before closing, overriding the XButton default from
        /// ShowInsertionDialog.
        /// </summary>
        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            InsertionDialogResult = InsertTableDialogResult.CancelButton;
            DialogResult = false;
            Close();
        }
        #endregion

        #region event handlers
        private void OnSymbolFrequencyPopupOpened(object sender, EventArgs e)
        {
        }

        private void OnSymbolFrequencyPopupClicked(object sender, RoutedEventArgs e)
        {
        }

        #endregion
        private void OnSymbolSelected(object sender, string symbol)
        {
            AddSymbol(symbol);
        }

        /// <summary>
        /// Each entity is cast to string, resolved to its futures root and added in a single AddAll
        /// call.
        /// </summary>
        private void OnSymbolsSelected(object sender, IReadOnlyList<SymbolEntity> symbols)
        {
            var resolvedSymbols = symbols.Select(s => new SelectedCurveSeriesSymbol(_connection, Resolve((string) s)));
            SymbolsModel.AddAll(resolvedSymbols);
        }

        /// <summary>
        /// Escape closes whichever popup raised the event, if the sender is a Popup.
        /// </summary>
        private void OnSymbolOptionsPopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                var popup = sender as Popup;
                if (popup != null)
                    popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Loads the saved properties, then raises a null-named change on Preferences so its
        /// bindings refresh. Frequency settings are copied into _dateOptions, and for each bound a
        /// saved cell reference takes precedence over a fixed date. A final all-properties
        /// notification refreshes this window's bindings.
        /// </summary>
        public void RestoreState(string options)
        {
            PropertyStore.Load(this, options);
            (Preferences as IPropertyChangedNotifier)?.NotifyPropertyChanged(null);

            _dateOptions.FrequencyType = FrequencyType;
            _dateOptions.Compression = Compression;
            _dateOptions.WeekStart = WeekStart;
            if (!string.IsNullOrEmpty(DateFromCell))
            {
                _dateOptions.DateFromCellRef = DateFromCell;
            }
            else if (DateFrom != null)
            {
                _dateOptions.CalendarDateFrom = DateFrom.Value;
            }

            if (!string.IsNullOrEmpty(DateToCell))
            {
                _dateOptions.DateToCellRef = DateToCell;
            }
            else if (DateTo != null)
            {
                _dateOptions.CalendarDateTo = DateTo.Value;
            }

            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }
    }
}
