/*
 * A modal WPF dialog that collects symbols, fields and date and aggregation settings, then fetches
 * metadata, dates and sometimes time series before it closes with a confirm result. The
 * constructor wires the selected-symbols model, the date options control and the symbol settings
 * helper to each other and re-raises their changes as this window's property notifications.
 * RestoreState loads saved settings, and AddSymbols can seed the selection before
 * ShowInsertionDialog runs the window. The OK handler resolves and validates the options, copies
 * the selection into _symbols and runs one of three fetch routines in a progress window. Those
 * routines fill _metadata, _timeSeries and DateOptions, and MakeHistoryOptions and
 * MakeFieldValueTypes later read all of these, so the results describe the last confirmed state
 * rather than the live one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using Ellevo.Data.TorriRix;
using static QuadeRex.Diagnostics.ExceptionHelpers;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Interaction logic for InsertTimeSeriesWindow.xaml
    /// </summary>
    public partial class InsertTimeSeriesWindow : Window, INotifyPropertyChanged, ITableInserter
    {
        /// <summary>
        /// Raised for HasValidSelection, ShowSeasonalFields and DateOptionsControl by the handlers
        /// wired in the constructor, so bindings read those computed properties again.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigned once in the static constructor through PropertyHelper as an IPreferences-typed
        /// property backing Options.
        /// </summary>
        public static readonly DependencyProperty OptionsProperty;

        /// <summary>
        /// Starts empty and is passed unchanged into every HistoryOptions that MakeHistoryOptions
        /// builds.
        /// </summary>
        [Saveable(SaveType.Ignore)] public int[] MovingAverageIntervals = EmptyArray<int>.Instance;
        /// <summary>
        /// Set near the end of the OK handler from the confirmed symbol snapshot; a value of zero
        /// aborts confirmation.
        /// </summary>
        [Saveable(SaveType.Ignore)] public int NumberOfResultLeafs;
        [Saveable(SaveType.Ignore)] public int NumberOfFields;
        [Saveable(SaveType.Ignore)] public int NumberOfPeriods;
        /// <summary>
        /// Stamped with this assembly's version on OK; RestoreState reads it back to decide whether
        /// to adjust an intraday end at midnight.
        /// </summary>
        [Saveable(SaveType.Ignore)] public Version Version;
        [Saveable(SaveType.Ignore)] public int WorkbookVersion;
        /// <summary>
        /// Set to today plus 14 days by the full time-series fetch and cleared for the seasonal
        /// period.
        /// </summary>
        [Saveable(SaveType.Ignore, null)] public DateTime? ExpirationDate;
        /// <summary>
        /// Captured from the grid column on OK and turned back into a column width by RestoreState.
        /// </summary>
        [Saveable(SaveType.Ignore)] public double SymbolSelectorWidth;
        [Saveable(SaveType.Ignore)] public double FieldSelectorWidth;
        /// <summary>
        /// Replaced on OK by a new DateOptions built from the resolved control options; the fetch
        /// routines then write LastDate, Holidays, PrefetchedDates and IntradayDates into that new
        /// instance.
        /// </summary>
        [Saveable(SaveType.Settings)] public DateOptions DateOptions = new DateOptions();

        private readonly ConnectionSet _connections;
        private readonly IAggregationSpecSource _aggregationSpecSource;
        /// <summary>
        /// Snapshot of the model's symbols, taken only in the OK handler; until then it is empty,
        /// so MakeFieldValueTypes and GetFieldCount yield nothing.
        /// </summary>
        private IList<SelectedSymbol> _symbols = EmptyArray<SelectedSymbol>.Instance;
        /// <summary>
        /// Filled by the fetch routines during OK; MakeHistoryOptions reads whatever value is
        /// current when it is called.
        /// </summary>
        private IList<TimeSeries> _timeSeries = EmptyArray<TimeSeries>.Instance;
        private IList<MarketSymbol> _metadata = EmptyArray<MarketSymbol>.Instance;

        /// <summary>
        /// Registers the Options dependency property before any instance exists.
        /// </summary>
        static InsertTimeSeriesWindow() {
            var propertyHelper = default(PropertyHelper<InsertTimeSeriesWindow>);
            propertyHelper.Register<IPreferences>(ref OptionsProperty, nameof(Options));
        }

        /// <summary>
        /// The order matters here: _dateOptions and the other named controls are only assigned
        /// inside InitializeComponent, so anything that needs them is wired after that call.
        /// </summary>
        internal InsertTimeSeriesWindow(
            ConnectionSet connections,
            IHistoryDateOptions dateOptions,
            IConversionSettings conversionSettings
        ) {
            _connections = connections;

            // The proxy reports a daily spec until its Real source is set below, because the date
            // options control does not exist yet when the model's query context is built.
            var aggregationSpecSourceProxy = new AggregationSpecSourceProxy(AggregationSpecs.Daily);
            _aggregationSpecSource = aggregationSpecSourceProxy;

            SelectedSymbolsModel = new SelectedSymbolsWithFieldsModel(
                symbols => new MergedSelectedHistorySymbols(_connections.MarketConnection, symbols),
                SymbolSelectionHelpers.ToQueryContextSource(
                    SymbolSelectionContext.History,
                    _aggregationSpecSource
                )
            );

            // Only HasValidSelection changes of the model are relayed; other model properties
            // raise nothing on this window.
            SelectedSymbolsModel.PropertyChanged
                += (sender, e) =>
                   {
                       if (e.MatchesWith(nameof(SelectedSymbolsModel.HasValidSelection), true)) {
                           PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasValidSelection)));
                       }
                   };

            InitializeComponent();

            _calendarControl.Connection = _connections.MarketConnection;

            // From here the proxy forwards the date options control's aggregation spec, so
            // QueryContext and the model follow the user's period choice.
            aggregationSpecSourceProxy.Real = _dateOptions;
            aggregationSpecSourceProxy.AggregationSpecChanged
                += sender =>
                   {
                       var period = _aggregationSpecSource.AggregationSpec.Period;
                       var strategies = SharedWindowProps.SupportedIntradayFillingMethods;

                       // When the period switches to intraday and the current blanks strategy is
                       // not one the intraday list supports, the combo box is moved to the default
                       // intraday method's index instead.
                       if (period == AggregationType.Intraday &&
                           !strategies.Contains(Options.BlanksStrategy)) {
                           _blanksStrategyComboBox.SelectedIndex
                               = strategies.IndexOf(t => t == SharedWindowProps.DefaultIntradayFillingMethod);
                       }

                       PropertyChanged?.Invoke(
                           this,
                           new PropertyChangedEventArgs(nameof(ShowSeasonalFields))
                       );
                   };

            // The control's current options are copied and then overwritten with the caller's
            // values, so the control edits a new instance rather than the passed-in object.
            var dateOptionsCopy = new DateOptions(_dateOptions.DateOptions);
            
            dateOptions.CopyTo(dateOptionsCopy);

            _dateOptions.DateOptions = dateOptionsCopy;

            // When the control swaps its State or State2 object, the listener is moved to the new
            // object; every change also re-raises DateOptionsControl and HasValidSelection.
            _dateOptions.PropertyChanged
                += (sender, e) =>
                   {
                       if (e.MatchesWith(nameof(DateOptionsControl.State), true)) {
                           DateOptionsControlState = _dateOptions.State;
                       }

                       if (e.MatchesWith(nameof(DateOptionsControl.State2), true)) {
                           DateOptionsControlState2 = _dateOptions.State2;
                       }

                       PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateOptionsControl)));
                       PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasValidSelection)));
                   };

            // Hooks the initial state objects, because the handler above only runs on later
            // changes.
            DateOptionsControlState = _dateOptions.State;
            DateOptionsControlState2 = _dateOptions.State2;

            _symbolSettingsHelper = new SymbolSettingsHelper<SelectedSymbol, ISelectedSymbol>(
                connections,
                SelectedSymbolsModel,
                conversionSettings
            );

            // Whenever the helper applies default settings to a symbol, that symbol's options
            // button is pulsed.
            _symbolSettingsHelper.DefaultSettingsApplied += TriggerSymbolOptionsAnimationFor;
        }

        public SelectedSymbolsWithFieldsModel SelectedSymbolsModel { get; }

        public DateOptionsControl DateOptionsControl => _dateOptions;

        public MarketConnection DataSource => _connections.MarketConnection;

        /// <summary>
        /// True only when the model's selection is valid, a valid seasonal field selection exists
        /// when the seasonal period is chosen, and the date options are valid.
        /// </summary>
        public bool HasValidSelection {
            get {
                try {
                    return SelectedSymbolsModel.HasValidSelection &&
                           (_dateOptions.AggregationChooser != AggregationType.Seasonal ||
                               SelectedSymbolsModel.HasValidSeasonalFieldSelection) &&
                           _dateOptions.HasValidDateOptions;
                } catch (Exception exception) {
                    // An exception while evaluating opens the error popup as a side effect of this
                    // getter and counts as an invalid selection.
                    SetErrorToolTip(exception);
                    return false;
                }
            }
        }

        /// <summary>
        /// The null-conditional reads make this false before InitializeComponent assigns
        /// _dateOptions, as well as when the period is not seasonal or the model reports a
        /// selection error.
        /// </summary>
        public bool ShowSeasonalFields
            => _dateOptions?.AggregationChooser == AggregationType.Seasonal &&
               string.IsNullOrEmpty(SelectedSymbolsModel?.SelectionErrorInfo);

        [Saveable(SaveType.Settings)]
        public IPreferences Options {
            get =>
                (IPreferences)GetValue(OptionsProperty);
            set =>
                SetValue(OptionsProperty, value);
        }

        internal Action<Window, Microsoft.Office.Interop.Excel.Range> RangeValidator { get; init; }

        /// <summary>
        /// Rebuilt from the current aggregation spec on every read, so each use sees the latest
        /// period.
        /// </summary>
        private QueryContext QueryContext
            => QueryContext.From(_aggregationSpecSource.AggregationSpec);

        /// <summary>
        /// Re-subscribing only when the reference changes keeps the handler from being attached
        /// twice to the same state object; the first call starts with _state null.
        /// </summary>
        private DateOptionsState DateOptionsControlState {
            set {
                if (!ReferenceEquals(_state, value)) {
                    NotifyPropertyChangedHelpers.SafeRemoveHandler(
                        _state,
                        OnDateOptionsStatePropertyChanged
                    );

                    _state = value;

                    NotifyPropertyChangedHelpers.SafeAddHandler(
                        _state,
                        OnDateOptionsStatePropertyChanged
                    );
                }
            }
        }

        /// <summary>
        /// Baselines taken in RestoreState; the OK handler compares them with the current
        /// preferences to decide on Options.FirstTime.
        /// </summary>
        private QuotesDirection _oldDirection;
        private ColumnDisplay _oldColumnDisplay;
        private bool _oldShowDates;
        private bool _oldShowEmptyLineBelowHeader;

        private DateOptionsState _state;

        /// <summary>
        /// Same move-the-listener pattern as DateOptionsControlState, applied to the second state
        /// object.
        /// </summary>
        private HistoryDataSelection DateOptionsControlState2 {
            set {
                if (!ReferenceEquals(_state2, value)) {
                    NotifyPropertyChangedHelpers.SafeRemoveHandler(
                        _state2,
                        OnDateOptionsState2PropertyChanged
                    );

                    _state2 = value;

                    NotifyPropertyChangedHelpers.SafeAddHandler(
                        _state2,
                        OnDateOptionsState2PropertyChanged
                    );
                }
            }
        }

        /// <summary>
        /// Reset to XButton before the dialog is shown, so closing the window any way other than
        /// the two buttons reports XButton.
        /// </summary>
        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        private HistoryDataSelection _state2;

        private readonly SymbolSettingsHelper<SelectedSymbol, ISelectedSymbol> _symbolSettingsHelper;

        /// <summary>
        /// The ArgumentException it throws inside the OK handler is caught there and shown in the
        /// error popup.
        /// </summary>
        private static void ThrowArgumentExceptionIf(bool condition, string message) {
            if (condition) {
                ThrowArgument(message);
            }
        }

        /// <summary>
        /// Symbols are rebuilt from the _symbols snapshot on each call, and Description holds the
        /// window's saved state from Utilities.SaveState.
        /// </summary>
        public IHistoryOptions MakeHistoryOptions()
            => new HistoryOptions {
                Preferences = Options,
                DateOptions = DateOptions,
                Symbols = MakeSymbolData(),
                Metadata = _metadata,
                TimeSeries = _timeSeries,
                MovingAverageIntervals = MovingAverageIntervals,
                Description = Utilities.SaveState(this),
                MarkerName = "GvTableInfo"
            };

        /// <summary>
        /// Adds, for each confirmed symbol, the fields selected for the current query context.
        /// </summary>
        public FieldValueTypes MakeFieldValueTypes() {
            var builder = FieldValueTypes.GetBuilder();

            foreach (var symbol in _symbols) {
                builder.Add(symbol.Leaf.Symbol, symbol.GetSelectedFieldsFor(QueryContext, false));
            }

            return builder.Build();
        }

        public InsertTableDialogResult ShowInsertionDialog() {
            InsertionDialogResult = InsertTableDialogResult.XButton;
            // Blocks until a button handler or the window chrome closes the dialog.
            ShowDialog();
            return InsertionDialogResult;
        }

        /// <summary>
        /// Loads the saved properties, then sends a change notification with a null name so
        /// listeners on Options refresh every property.
        /// </summary>
        public void RestoreState(string description) {
            PropertyStore.Load(this, description);
            (Options as IPropertyChangedNotifier)?.NotifyPropertyChanged(null);

            // Intraday data saved with local time is shown in the local time zone.
            if (DateOptions.UseLocalTime && DateOptions.SelectedPeriod == AggregationType.Intraday) {
                Options.TimeZoneDisplay = TimeZoneDisplay.Local;
            }

            // Pushes the loaded options into the control only after PropertyStore.Load has
            // replaced the field.
            _dateOptions.DateOptions = DateOptions;

            // Baselines for the FirstTime comparison in the OK handler.
            _oldDirection = Options.QuotesDirection;
            _oldShowDates = Options.ShowDates;
            _oldColumnDisplay = Options.ColumnDisplay;
            _oldShowEmptyLineBelowHeader = Options.ShowEmptyLineBelowHeader;

            _symbolBrowserColumnDef.Width
                = PanelWidths.GetSymbolBrowserWidth(SymbolSelectorWidth);

            _fieldSelectorColumnDef.Width
                = PanelWidths.GetFieldSelectorWidth(FieldSelectorWidth);

            // For state from a version that Utilities.IsPreIntradayDateTimeRange flags, an
            // intraday date range ending exactly at midnight is moved to 23:59:59 of that same
            // day, so a range whose end reads 00:00 includes that whole day.
            if (Version != null && Utilities.IsPreIntradayDateTimeRange(Version)
                && DateOptions.SelectedPeriod == AggregationType.Intraday
                && DateOptions.SelectedSpecType == HistoryRequestSpecType.IntradayDateRange
                && _dateOptions.State.IntradayDateEnd is {} endDate
                && endDate.TimeOfDay == TimeSpan.Zero) {
                _dateOptions.State.IntradayDateEnd
                    = new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59);
            }
        }

        /// <summary>
        /// Only the first entry's calendar is read; when it has none, the calendar control keeps
        /// its current choice.
        /// </summary>
        public void AddSymbols(IEnumerable<SymbolData> symbolData) {
            var inputCalendar = symbolData.FirstOrDefault()?.Calendar;
            if (inputCalendar != null) {
                _calendarControl.LoadCalendar(inputCalendar);
            }

            // The helper's ignore token is held only while these symbols are resolved and added,
            // and disposing it at the end of the using block releases it.
            using (_symbolSettingsHelper.GetIgnoreNewSymbolsToken()) {
                var selectedSymbols = Utilities.ResolveSymbols(
                    symbolData,
                    _connections.MarketConnection,
                    SymbolSelectionContext.History,
                    DateOptions
                );

                SelectedSymbolsModel.AddAll(selectedSymbols);
                _symbolSelector.SelectAll();
            }
        }

        /// <summary>
        /// In seasonal mode with a seasonal field picked, the default aggregation method comes from
        /// the matching field state of that field's first symbol; First throws if no symbol or no
        /// matching field name exists.
        /// </summary>
        private IList<SymbolData> MakeSymbolData() {
            var aggregationSpec = _aggregationSpecSource.AggregationSpec;

            var defaultFieldAggregationMethod = FieldAggregationMethod.Default;

            if (aggregationSpec.Period == AggregationType.Seasonal &&
                SelectedSymbolsModel.SelectedSeasonalField != null) {
                defaultFieldAggregationMethod
                    = SelectedSymbolsModel.SelectedSeasonalField
                                          .Symbols.First()
                                          .UnderlyingFieldSet
                                          .FieldStates
                                          .First(state => state.Field.Name == SelectedSymbolsModel.SelectedSeasonalField.Name)
                                          .AggregationMethod;
            }

            // Passes the selected calendar's symbol expression, or null when no calendar is
            // selected.
            return
                _symbols.MakeSymbolData(
                    QueryContext.From(aggregationSpec),
                    defaultFieldAggregationMethod,
                    _calendarControl.SelectedCalendar?.Symbol.Expression
                );
        }

        /// <summary>
        /// Null or empty input is ignored, and nothing is added when the data source offers no
        /// symbol search facet.
        /// </summary>
        private void AddSymbol(string symbol) {
            if (string.IsNullOrEmpty(symbol)) {
                return;
            }

            var resolver = DataSource.AsFacet<SymbolSearchFacet>();
            if (resolver != null) {
                var resolvedSymbol = resolver.Resolve(symbol);

                FieldSet fieldSet = null;
                IList<string> selectedFields = null;

                // In seasonal mode a new symbol gets the default seasonal field set with its first
                // three field names preselected, or fewer if the set has fewer fields.
                if (_dateOptions.AggregationChooser == AggregationType.Seasonal) {
                    fieldSet = SeasonalFieldSet.Default;
                    selectedFields = fieldSet.Fields.Select(f => f.Name).Take(3).ToList();
                }

                var selectedSymbol = new SelectedSymbol(
                    resolvedSymbol,
                    DataSource,
                    SymbolSelectionContext.History,
                    null,
                    fieldSet,
                    selectedFields,
                    _dateOptions.AggregationSpec
                );

                SelectedSymbolsModel.Add(selectedSymbol);

                _symbolSelector.SelectAll();
            }
        }

        /// <summary>
        /// Nothing happens unless the storyboard resource, the symbol's content presenter and its
        /// options button are all found; stopping first lets a pulse that is still running start
        /// over.
        /// </summary>
        private void TriggerSymbolOptionsAnimationFor(SelectedSymbol symbol) {
            if (Resources["SymbolOptionsPulseStoryboard"] is Storyboard storyboard) {
                var contentPresenter = _symbolSelector.FindContentPresenterFor(symbol);
                if (contentPresenter != null) {
                    var toggleButton = contentPresenter.FindVisualChild<ToggleButton>("_symbolOptionsButton");
                    if (toggleButton != null) {
                        storyboard.Stop();
                        storyboard.Begin(toggleButton, isControllable: true);
                    }
                }
            }
        }

        /// <summary>
        /// Sums the selected field counts of the confirmed symbols, so two symbols with 3 and 2
        /// fields give 5.
        /// </summary>
        private int GetFieldCount() {
            return _symbols.Aggregate(0, (count, s) => count + s.GetSelectedFieldsFor(QueryContext, false).Count());
        }

        private void SetErrorToolTip(Exception exception) {
            string errorMessage;

            // For an AggregateException the flattened first inner message is shown; an empty or
            // missing message falls back to the fixed text.
            if (exception is AggregateException ae) {
                errorMessage = ae.Flatten().InnerExceptions.FirstOrDefault()?.Message;
            } else {
                errorMessage = exception.Message;
            }

            _tbErrorText.Text = errorMessage?.NullIfEmpty() ?? "An error occurred (no details available).";
            // With StaysOpen false the popup closes when the user clicks outside it.
            _errorPopup.StaysOpen = false;
            _errorPopup.IsOpen = true;
        }

        /// <summary>
        /// Any change inside the state object counts as a change of DateOptionsControl to bindings.
        /// </summary>
        private void OnDateOptionsStatePropertyChanged(object sender, PropertyChangedEventArgs e) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateOptionsControl)));
        }

        private void OnDateOptionsState2PropertyChanged(object sender, PropertyChangedEventArgs e) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateOptionsControl)));
        }

        private void OnCancelButtonClicked(object sender, RoutedEventArgs e) {
            // Records the cancel button before closing, so ShowInsertionDialog returns
            // CancelButton instead of XButton.
            InsertionDialogResult = InsertTableDialogResult.CancelButton;
            DialogResult = false;
            Close();
        }

        private void OnOkButtonClicked(object sender, RoutedEventArgs args) {
            try {
                // Disabled while the modal fetch runs so a second click cannot start another; the
                // finally block turns it back on at every exit, including early returns.
                _okButton.IsEnabled = false;

                // Captured before DateOptions is replaced, so a period change can be detected
                // below.
                var oldPeriod = DateOptions.SelectedPeriod;

                // For LastNBars, a resolved time of exactly midnight becomes the end of that day;
                // other spec types pass no adjuster.
                var (resolvedOptions, allOk)
                    = _dateOptions.DateOptions.ResolveDynamicRanges(
                        _dateOptions.DateOptions.SelectedSpecType switch {
                            HistoryRequestSpecType.LastNBars =>
                                dt =>
                                    dt.TimeOfDay == TimeSpan.Zero
                                        ? dt.EndOfDay()
                                        : dt,

                            _ =>
                                null,
                        }
                    );

                ThrowArgumentExceptionIf(!allOk, "Invalid dynamic date range.");

                DateOptions = new DateOptions(resolvedOptions);

                SymbolSelectorWidth = PanelWidths.GetEffectiveWidth(_symbolBrowserColumnDef);
                FieldSelectorWidth = PanelWidths.GetEffectiveWidth(_fieldSelectorColumnDef);

                // From here on, edits in the model no longer affect this confirmation; every later
                // step uses this list.
                _symbols = SelectedSymbolsModel.Symbols.ToList();

                if (DateOptions.DailyLastMode == DailyLastMode.ClosingPrice) {
                    // has to be so since blank strategy no longer exists
                    // on GUI for closing price filling.
                    Options.BlanksStrategy = BlanksStrategy.Blank;
                }

                // Options.FirstTime is set when the period or any of the four layout preferences
                // differs from the baselines taken in RestoreState.
                if (oldPeriod != DateOptions.SelectedPeriod
                    || _oldShowEmptyLineBelowHeader != Options.ShowEmptyLineBelowHeader
                    || _oldColumnDisplay != Options.ColumnDisplay
                    || _oldDirection != Options.QuotesDirection
                    || _oldShowDates != Options.ShowDates
                ) {
                    Options.FirstTime = true;
                }

                // Seasonal output switches the default column display to dates and stores the
                // selected field names as years; a name that is not an integer makes int.Parse
                // throw into the catch below.
                if (DateOptions.SelectedPeriod == AggregationType.Seasonal) {
                    if (Options.ColumnDisplay == ColumnDisplay.Default) {
                        Options.ColumnDisplay = ColumnDisplay.Date;
                    }

                    DateOptions.SeasonalYears
                        = SelectedSymbolsModel
                          .SelectedFields
                          .Safe()
                          .Where(f => f.Selected == true)
                          .Select(f => int.Parse(f.Name))
                          .ToArray();
                }

                FetcherOperationResult result;

                // Lead/lag is checked before any fetch: week offsets may not exceed 17 in absolute
                // value and any other type 120, so -18 weeks fails because its absolute value is
                // 18.
                foreach (var symbol in _symbols) {
                    var leadLag = symbol.LeadLag;
                    if (leadLag != null) {
                        if (leadLag.Type == LeadLagType.Week) {
                            ThrowArgumentExceptionIf(
                                Math.Abs(leadLag.Periods) > 17,
                                "Maximum Lead/Lag weeks number is 17."
                            );
                        } else {
                            ThrowArgumentExceptionIf(
                                Math.Abs(leadLag.Periods) > 120,
                                "Maximum Lead/Lag days number is 120."
                            );
                        }
                    }

                    symbol.WeekStartDay = DateOptions.WeeklyStartDay;
                }

                // The data source is read once here and captured by FetchMetadata.
                var ds = DataSource;

                // All three fetch routines run this first, so _metadata always matches the
                // confirmed symbols before anything else is fetched.
                async Task FetchMetadata(IProgress<FetcherProgress> progress, CancellationToken ct) {
                    var metaDataFetcher =
                        new MetaDataMultiFetcher(
                            ds,
                            _symbols.Select(s => s.Leaf.Symbol)
                        );

                    _metadata = await metaDataFetcher.Start(progress, ct);
                }

                // Used for the seasonal period and for intraday spec types other than a date range
                // or LastNBars; only intraday requests fetch a last date.
                async Task FetchDates(IProgress<FetcherProgress> progress, CancellationToken ct) {
                    await FetchMetadata(progress, ct);

                    if (DateOptions.SelectedPeriod == AggregationType.Intraday) {
                        var lastDateFetcher = new LastIntradayDateFetcher(
                            _metadata,
                            _connections.IpcConnection
                        );

                        DateOptions.LastDate = await lastDateFetcher.Start(progress, ct);
                    }
                }

                async Task FetchTimeSeriesAndDates(
                    IProgress<FetcherProgress> progress,
                    CancellationToken ct
                ) {
                    await FetchMetadata(progress, ct);

                    // Built after the metadata fetch so Metadata is current, while its TimeSeries
                    // still holds the value from before this fetch.
                    var historyOptions = MakeHistoryOptions();
                    _timeSeries = await new FetcherWrapper(_connections, historyOptions).Start(progress, ct);

                    var prefetchedDates = _timeSeries.GetDates();
                    DateOptions.PrefetchedDates = new SortedSet<DateTime>(prefetchedDates);
                    // Holidays are loaded only when a calendar is selected and dates came back;
                    // the range is widened by one year on each side.
                    if (_calendarControl.SelectedCalendar != null && prefetchedDates.Count > 0) {
                        var calendarsFacet = DataSource.AsFacet<CalendarsFacet>();
                        var holidays = await calendarsFacet.GetCalendarDays(
                                                 _calendarControl.SelectedCalendar.Value.Symbol,
                                                 (Date)prefetchedDates.Min.AddYears(-1), // Increase range by one year for Seasonality
                                                 (Date)prefetchedDates.Max.AddYears(1)
                                             );
                        DateOptions.Holidays = new SortedSet<DateTime>(holidays.Select(x => x.Date.AsDateTime));
                    }

                    // Computed after PrefetchedDates and Holidays are set, so GetLastDate sees
                    // both.
                    DateOptions.LastDate = DateOptions.GetLastDate();

                    ExpirationDate = DateTime.Today.AddDays(14);
                }

                // Handles intraday requests given as a date range or LastNBars; a missing start or
                // end defaults to the bounds of the current UTC day.
                async Task FetchStaticOrStreamedInDateOptions(
                    IProgress<FetcherProgress> progress,
                    CancellationToken ct
                ) {
                    await FetchMetadata(progress, ct);

                    var tempOptions = MakeHistoryOptions();
                    var tempDateOptions = new DateOptions(tempOptions.DateOptions);

                    var now = DateTime.UtcNow;
                    var start = tempDateOptions.StartDate ?? now.StartOfDay();
                    var end = tempDateOptions.EndDate ?? now.EndOfDay();

                    tempDateOptions.StartDate = start;
                    tempDateOptions.EndDate = end;

                    // First needs at least one metadata entry; with none it throws, and the
                    // exception reaches the outer catch.
                    var tz = _metadata.First().TryGetTimeZone();

                    // Any display setting other than Ignore overrides the metadata time zone:
                    // Local uses the local zone, every other value uses UTC.
                    if (tempOptions.Preferences.TimeZoneDisplay != TimeZoneDisplay.Ignore) {
                        tz = tempOptions.Preferences.TimeZoneDisplay
                             is TimeZoneDisplay.Local
                            ? TimeZoneInfo.Local
                            : TimeZoneInfo.Utc;
                    }

                    // When the end is today's UTC date or later, it becomes one minute before
                    // midnight at the start of today in tz, which is 23:59 of the previous day
                    // there.
                    if (tempDateOptions.SkipCurrentBar) {
                        var endPrime = tempDateOptions.EndDate.Value;

                        if (endPrime >= DateTime.UtcNow.Date) {
                            tempDateOptions.EndDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date - TimeSpan.FromMinutes(1);
                        }
                    }

                    // Static-only data is fetched as a series, and its dates are converted from
                    // UTC into tz and filtered to the range; the Where query is not materialized,
                    // so it is evaluated whenever IntradayDates is enumerated.
                    if (tempOptions.Preferences.StaticData == StaticDataBehavior.OnlyStatic) {
                        _timeSeries = await new FetcherWrapper(_connections, tempOptions).Start(progress, ct);

                        // Keep only the dates within the requested range, in the time zone chosen above.
                        DateOptions.IntradayDates
                            = _timeSeries
                              .GetDates()
                              .Where(
                                   d =>
                                   {
                                       d = TimeZoneInfo.ConvertTimeFromUtc(d, tz);

                                       return d >= tempDateOptions.StartDate
                                           && d <= tempDateOptions.EndDate;
                                   }
                               );
                        return;
                    }

                    var timeZoneDisplay = tempOptions.Preferences.TimeZoneDisplay;
                    // Compression falls back to 60 when unset.
                    var compression = DateOptions.IntradayCompression.GetValueOrDefault(60);

                    // Ignore uses the constructor without a time zone; otherwise Gmt selects UTC
                    // and any other value the local zone. The two constructors take the blanks
                    // strategy and the compression in opposite order.
                    var datesFetcher = timeZoneDisplay == TimeZoneDisplay.Ignore
                        ? new IntradayIsoAwareDatesFetcher(
                            _connections,
                            _symbols,
                            tempDateOptions.StartDate.Value,
                            tempDateOptions.EndDate.Value,
                            compression,
                            Options.BlanksStrategy
                        )
                        : new IntradayIsoAwareDatesFetcher(
                            _connections,
                            _symbols,
                            tempDateOptions.StartDate.Value,
                            tempDateOptions.EndDate.Value,
                            Options.BlanksStrategy,
                            compression,
                            timeZoneDisplay == TimeZoneDisplay.Gmt ? TimeZoneInfo.Utc : TimeZoneInfo.Local
                        );

                    DateOptions.IntradayDates = await datesFetcher.Start(progress, ct);
                }

                // Dispatch: any period other than seasonal and intraday gets the full fetch,
                // intraday date ranges and LastNBars get the intraday path, and everything else
                // gets FetchDates.
                if (DateOptions.SelectedPeriod != AggregationType.Seasonal
                    && DateOptions.SelectedPeriod != AggregationType.Intraday) {
                    result = FetcherProgressWindow.Run(this, FetchTimeSeriesAndDates);
                    // An error is wrapped and thrown to the catch below; any other non-success
                    // result returns without closing, leaving the dialog open.
                    if (result is FetcherOperationResult.Error error1) {
                        throw new Exception("Error occurred while trying to fetch metadata.", error1.Exception);
                    }

                    if (!(result is FetcherOperationResult.Success)) {
                        return;
                    }
                } else if (DateOptions.SelectedPeriod == AggregationType.Intraday
                           && (DateOptions.SelectedSpecType == HistoryRequestSpecType.IntradayDateRange ||
                               DateOptions.SelectedSpecType == HistoryRequestSpecType.LastNBars)) {
                    result = FetcherProgressWindow.Run(this, FetchStaticOrStreamedInDateOptions);
                    if (result is FetcherOperationResult.Error error2) {
                        throw new Exception("Error occurred while trying to fetch metadata.", error2.Exception);
                    }

                    if (!(result is FetcherOperationResult.Success)) {
                        return;
                    }
                } else {
                    result = FetcherProgressWindow.Run(this, FetchDates);
                    if (result is FetcherOperationResult.Error error3) {
                        throw new Exception("Error occurred while trying to fetch metadata.", error3.Exception);
                    }

                    if (!(result is FetcherOperationResult.Success)) {
                        return;
                    }

                    // Seasonal confirmation keeps the selected years but clears the last date and
                    // the expiration.
                    if (DateOptions.SelectedPeriod == AggregationType.Seasonal) {
                        // Seasonal period - retain dates that user selected, clear others.
                        DateOptions.LastDate = null;
                        ExpirationDate = null;
                    }
                }

                // These counts are taken after fetching, so NumberOfPeriods reflects the dates the
                // fetch just stored.
                NumberOfResultLeafs = _symbols.Count;
                NumberOfFields = GetFieldCount();
                NumberOfPeriods = DateOptions.GetNumberOfPeriods();
                Version = GetType().Assembly.GetName().Version;

                WorkbookVersion = WorkbookVersions.Current;

                // The empty-selection check comes only after the fetch, so the fetch routines can
                // run with no symbols before this rejects them.
                ThrowArgumentExceptionIf(NumberOfResultLeafs == 0, "No symbols added.");

                ThrowArgumentExceptionIf(NumberOfPeriods == 0, "There is no data for selected symbols in given period.");
            } catch (Exception exception) {
                // Any failure above is shown in the error popup and leaves the dialog open for
                // correction.
                SetErrorToolTip(exception);
                return;
            } finally {
                _okButton.IsEnabled = true;
            }

            // Reached only when no exception and no early return occurred.
            InsertionDialogResult = InsertTableDialogResult.ConfirmButton;
            DialogResult = true;
            Close();
        }

        private void OnSymbolSelected(object sender, string symbol) {
            AddSymbol(symbol);
        }

        /// <summary>
        /// Batch version of AddSymbol: nothing is added without a search facet, and in seasonal
        /// mode every new symbol shares the same preselected seasonal fields.
        /// </summary>
        private void OnSymbolsSelected(object sender, IReadOnlyList<SymbolEntity> symbols) {
            var searchFacet = DataSource.AsFacet<SymbolSearchFacet>();
            if (searchFacet == null) {
                return;
            }

            FieldSet fieldSet = null;
            IList<string> selectedFields = null;

            if (_dateOptions.AggregationChooser == AggregationType.Seasonal) {
                fieldSet = SeasonalFieldSet.Default;
                selectedFields = fieldSet.Fields.Select(f => f.Name).Take(3).ToList();
            }

            SelectedSymbolsModel.AddAll(
                symbols.Select(ent =>
                    new SelectedSymbol(
                        searchFacet.Resolve(ent),
                        DataSource,
                        SymbolSelectionContext.History,
                        null,
                        fieldSet,
                        selectedFields,
                        _dateOptions.AggregationSpec
                    )
                )
            );

            _symbolSelector.SelectAll();
        }

        private void OnOptionsPopupPreviewKeyDown(
            object sender,
            System.Windows.Input.KeyEventArgs e
        ) {
            // Escape closes only the options popup; marking the event handled stops the key from
            // being processed further.
            if (e.Key == System.Windows.Input.Key.Escape) {
                e.Handled = true;
                _optionsPopup.IsOpen = false;
            }
        }

        private void OnRecentSymbolClicked(object sender, FloatingSidebarItemClickedEventArgs e) {
            if (e.DataItem is string symbol) {
                AddSymbol(symbol);
            }
        }

        private void SelectedSeasonalFieldChanged(object sender, SelectionChangedEventArgs e) {
            // Changing the seasonal field can change HasValidSelection, which depends on
            // HasValidSeasonalFieldSelection.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasValidSelection)));
        }

        private void OnSelectedSymbolFolderClick(object sender, System.Windows.Input.MouseEventArgs e) {
            _symbolSelector.OpenFolder(sender as FrameworkElement);
        }

        private void OnSymbolFrequencyPopupClicked(object sender, RoutedEventArgs e) {
            // Closes the popup that contains the clicked element, then applies the popup's
            // frequency to the date options control and flashes the control's border.
            var popup = sender.FindVisualParent<Popup>();
            if (popup != null) {
                popup.IsOpen = false;

                _dateOptions.ConfigureFor(popup.DataContext as VeldeliaSymbolFrequency);
                _dateOptions.StartFlashingBorderAnimation();
            }
        }

        /// <summary>
        /// Each time the popup opens, its list is refilled with the change descriptions for its
        /// frequency, materialized into an array.
        /// </summary>
        private void OnSymbolFrequencyPopupOpened(object sender, EventArgs e) {
            if (sender is Popup popup) {
                if (popup.DataContext is VeldeliaSymbolFrequency symbolFrequency) {
                    if (popup.Child.FindVisualChild<ItemsControl>() is { } itemsControl) {
                        itemsControl.ItemsSource
                            = _dateOptions
                              .GetChangeDescriptions(symbolFrequency)
                              .ToArray();
                    }
                }
            }
        }
    }
}
