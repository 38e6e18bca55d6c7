/*
 * A WPF user control that turns the chart history-range controls into a DateOptions object and
 * turns a DateOptions object back into control state. It keeps two backing objects: a
 * DateOptionsState for per-period modes, dates and seasonal settings, and a HistoryDataSelection
 * for the aggregation choice, weekly start day and daily settings. The XAML binds to both objects.
 * Setting DateOptions pushes values into them through BuildStateFromDateOptions. Reading
 * DateOptions or HistoryValidDateOptions runs BuildDateOptionsFromState, which finds the visible
 * panel for the chosen aggregation, reads its child controls by Tag, validates them and then
 * caches both state objects in static dictionaries keyed by window type name. New controls in a
 * window of the same type start from copies of those cached objects.
 */
namespace Storm.Ui
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using QuadeRex;
    using QuadeRex.Diagnostics;
    using QuadeRex.Functional;
    using Ellevo.Data;
    using Ellevo.Presentation;
    using Ellevo.Windows.Controls;
    using Storm.Layout;

    public partial class DateOptionsControl : UserControl, INotifyPropertyChanged, IAggregationSpecSource
    {
        #region Dependency properties

        /// <summary>
        /// Registers AggregationChooser. OnAggregationChooserSelectionChanged writes the combo box
        /// selection into this property, but AggregationSpec reads State2.AggregationChooser rather
        /// than this property.
        /// </summary>
        public static readonly DependencyProperty AggregationChooserProperty =
            DependencyProperty.Register(
                nameof(AggregationChooser),
                typeof(AggregationType),
                typeof(DateOptionsControl),
                new PropertyMetadata(default(AggregationType)));

        /// <summary>
        /// Defaults to true. Only a change to false triggers OnIntradaySupportedPropertyChanged,
        /// which filters Intraday out of the aggregation combo box.
        /// </summary>
        public static readonly DependencyProperty IntradaySupportedProperty =
            DependencyProperty.Register(
                "IntradaySupported",
                typeof(bool),
                typeof(DateOptionsControl),
                new PropertyMetadata(true, OnIntradaySupportedPropertyChanged));

        /// <summary>
        /// Holds a Window reference that can be set from XAML. State lookup in this class uses
        /// Window.GetWindow instead of this property.
        /// </summary>
        public static readonly DependencyProperty ParentWindowProperty =
            DependencyProperty.Register(
                "ParentWindow",
                typeof(Window),
                typeof(DateOptionsControl),
                new PropertyMetadata(default(Window)));

        /// <summary>
        /// Defaults to true. When it is true, an empty seasonal years box is rejected by
        /// BuildDateOptionsFromState. When it is false, an empty box is accepted and SeasonalYears
        /// keeps its previous value.
        /// </summary>
        public static readonly DependencyProperty EnableSeasonalYearSelectionProperty =
            DependencyProperty.Register(
                nameof(EnableSeasonalYearSelection),
                typeof(bool),
                typeof(DateOptionsControl),
                new PropertyMetadata(true));

        #endregion

        #region State

        /// <summary>
        /// This is for caching date options if the control gets recreated or switched between
        /// tabs.
        /// </summary>
        private static readonly Dictionary<string, DateOptionsState> __sharedStates = new Dictionary<string, DateOptionsState>();
        /// <summary>
        /// Per-window-type cache of HistoryDataSelection, the counterpart of __sharedStates. It is
        /// filled by BuildDateOptionsFromState and read by the State2 getter.
        /// </summary>
        private static readonly Dictionary<string, HistoryDataSelection> __sharedStates2 = new Dictionary<string, HistoryDataSelection>();

        /// <summary>
        /// Set to true by the DateOptions setter. While it is true, the Loaded handler keeps the
        /// current state objects instead of discarding them.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// The options object returned by the DateOptions getter. It is updated in place on every
        /// read, so callers holding a reference see later rebuilds.
        /// </summary>
        private DateOptions _dateOptions = new DateOptions();
        /// <summary>
        /// Nesting counter that is above zero while BuildStateFromDateOptions writes into State.
        /// OnStatePropertychanged checks it so that the control's own writes do not raise a
        /// DateOptions change for every property they touch.
        /// </summary>
        private int _dateOptionBuildState;
        /// <summary>
        /// Created lazily by the State getter. Set back to null by the Loaded handler.
        /// </summary>
        private DateOptionsState _state;
        private HistoryDataSelection _state2;

        #endregion

        /// <summary>
        /// Outside the designer, a Loaded handler drops both state objects unless DateOptions was
        /// already set. The next read of State or State2 then copies fresh values from the
        /// per-window cache.
        /// </summary>
        public DateOptionsControl()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Loaded can fire more than once, for example when the control is moved between
                // tabs. The _loaded check stops state that was set through DateOptions from being
                // thrown away.
                Loaded += (sender, e) =>
                {
                    if (!_loaded)
                    {
                        // clear date options when switching between charts so this control get the default options and the previous one does not get mixed with this one.
                        if (_state != null)
                        {
                            // Detaches the handler before the old state is dropped, so changes on
                            // that old instance no longer raise events on this control.
                            _state.RemovePropertyChangedHandler(OnStatePropertychanged);
                        }

                        _state = null;
                        _state2 = null;
                        // Notifying both properties makes bindings read the getters again, which
                        // recreates the state objects from the cache.
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State2)));
                    }
                };
            }
        }

        #region Properties

        /// <summary>
        /// The aggregation types the control offers. OnIntradaySupportedPropertyChanged casts each
        /// combo box item to AggregationType, so the items must be values of that enum.
        /// </summary>
        public static AggregationType[] SupportedAggregations { get; } = new[]
        {
            AggregationType.Daily,
            AggregationType.Weekly,
            AggregationType.Monthly,
            AggregationType.Quarterly,
            AggregationType.Yearly,
            AggregationType.Intraday,
            AggregationType.SeasonalType,
        };

        /// <summary>
        /// Names of the three request spec types in the order Last, DateRange, ExtendedRange.
        /// AggregatedDailyComboItems below holds the same list.
        /// </summary>
        public static readonly string[] DailyComboItems = new[]
        {
            HistoryRequestSpecType.Last.ToString(),
            HistoryRequestSpecType.DateRange.ToString(),
            HistoryRequestSpecType.ExtendedRange.ToString()
        };

        public static readonly string[] AggregatedDailyComboItems = new[]
        {
            HistoryRequestSpecType.Last.ToString(),
            HistoryRequestSpecType.DateRange.ToString(),
            HistoryRequestSpecType.ExtendedRange.ToString()
        };

        /// <summary>
        /// Preset compression values. Any value from 1 to 240 passes the IntradayCompression check,
        /// even if it is not in this list.
        /// </summary>
        public static int[] IntradayCompressions { get; } = new[] { 1, 5, 60 };

        /// <summary>
        /// Starts the week on Monday, unlike the DayOfWeek enum, where Sunday is 0.
        /// </summary>
        public static string[] WeekDays { get; } = new[]
        {
            DayOfWeek.Monday.ToString(),
            DayOfWeek.Tuesday.ToString(),
            DayOfWeek.Wednesday.ToString(),
            DayOfWeek.Thursday.ToString(),
            DayOfWeek.Friday.ToString(),
            DayOfWeek.Saturday.ToString(),
            DayOfWeek.Sunday.ToString()
        };

        public static string[] IncludeOptions { get; } = new[]
        {
            "Include."
        };

        /// <summary>
        /// The order Daily, Weekly, Monthly matches the 0, 1, 2 mapping of SeasonalModeChooser in
        /// AggregationSpec.
        /// </summary>
        public static readonly string[] SeasonalAggregations = new[]
        {
            SeasonalType.Daily.ToString(),
            SeasonalType.Weekly.ToString(),
            SeasonalType.Monthly.ToString()
        };

        /// <summary>
        /// Returns the same instance after the first read. Only the Loaded handler sets it back to
        /// null.
        /// </summary>
        public DateOptionsState State
        {
            get
            {
                // With no window yet, for example before the control joins a visual tree, a blank
                // state is used and the cache is not touched.
                if (_state == null)
                {
                    var window = Window.GetWindow(this);
                    if (window != null)
                    {
                        // The key is the window class name, so every window of the same class
                        // shares one cached entry.
                        var windowName = window.GetType().Name;

                        if (!__sharedStates.ContainsKey(windowName))
                        {
                            // Adds an empty entry on first use, so the lookup below always finds a
                            // value.
                            __sharedStates[windowName] = new DateOptionsState();
                        }

                        var lastState = __sharedStates[windowName];
                        // Works on a copy, so edits in this control do not change the cached entry
                        // until BuildDateOptionsFromState stores this instance back.
                        _state = lastState.Copy();
                    }
                    else
                    {
                        _state = new DateOptionsState();
                    }

                    // Attached once per state instance, because this block only runs when _state
                    // was null.
                    _state.AddPropertyChangedHandler(OnStatePropertychanged);
                }

                return _state;
            }
        }

        /// <summary>
        /// Same lazy, per-window-type copy logic as State, using __sharedStates2 and MakeCopy. No
        /// change handler is attached here.
        /// </summary>
        public HistoryDataSelection State2
        {
            get
            {
                if (_state2 == null)
                {
                    var window = Window.GetWindow(this);
                    if (window != null)
                    {
                        var windowName = window.GetType().Name;

                        if (!__sharedStates2.ContainsKey(windowName))
                        {
                            __sharedStates2[windowName] = new HistoryDataSelection();
                        }

                        var lastState = __sharedStates2[windowName];
                        _state2 = lastState.MakeCopy();
                    }
                    else
                    {
                        _state2 = new HistoryDataSelection();
                    }
                }

                return _state2;
            }
        }

        #endregion

        #region AggregationSpec /DateOptions

        /// <summary>
        /// Builds the aggregation description for IAggregationSpecSource from
        /// State2.AggregationChooser. Only the seasonal type also needs the seasonal mode from
        /// State.
        /// </summary>
        public AggregationSpec AggregationSpec
        {
            get
            {
                var type = State2.AggregationChooser;

                // Every aggregation type except seasonal maps straight to a spec with no sub-type.
                if (type != AggregationType.SeasonalType)
                {
                    return new AggregationSpec(type);
                }

                // Local helper whose default return gives the switch arm below a value of type
                // AggregationSpec.
                AggregationSpec UnsupportedSeasonalPeriod()
                {
                    ExceptionHelpers.ThrowNotSupported("Unsupported selected seasonal period.");
                    return default;
                }

                // Maps the seasonal mode index to a sub-type. For example, a SeasonalModeChooser
                // of 1 gives a Weekly seasonal spec. Any other value goes to
                // UnsupportedSeasonalPeriod.
                return State?.SeasonalModeChooser switch
                {
                    0 => new AggregationSpec(AggregationType.SeasonalType, SeasonalType.Daily),
                    1 => new AggregationSpec(AggregationType.SeasonalType, SeasonalType.Weekly),
                    2 => new AggregationSpec(AggregationType.SeasonalType, SeasonalType.Monthly),
                    _ => UnsupportedSeasonalPeriod()
                };
            }
        }

        /// <summary>
        /// Each read rebuilds the options from the live controls, so it can fail with the
        /// validation errors raised in BuildDateOptionsFromState.
        /// </summary>
        public DateOptions DateOptions
        {
            get
            {
                BuildDateOptionsFromState();
                return _dateOptions;
            }

            set
            {
                // The setter keeps the caller's object. BuildStateFromDateOptions can change its
                // DailyLastMode, and later reads of the getter overwrite its fields.
                _dateOptions = value;

                // Pushes the new values into State and State2 so the bound controls show them.
                BuildStateFromDateOptions();

                // Marks the state as set by the caller, so a following Loaded event does not clear
                // it.
                _loaded = true;

                PropertyChanged?.Invoke(this, nameof(DateOptions));
            }
        }

        /// <summary>
        /// Validation occurs when retrieving data options instead of when selecting a combo box
        /// to prevent displaying of error messages while the user is busy changing states.
        /// </summary>
        public bool HasValidDateOptions
        {
            get
            {
                BuildDateOptionsFromState(); // Throws if not valid.

                return true;
            }
        }

        #endregion

        #region Dependency properties

        public bool EnableSeasonalYearSelection
        {
            set => SetValue(EnableSeasonalYearSelectionProperty, value);
            get => (bool)GetValue(EnableSeasonalYearSelectionProperty);
        }

        public AggregationType AggregationChooser
        {
            get => (AggregationType)GetValue(AggregationChooserProperty);
            set => SetValue(AggregationChooserProperty, value);
        }

        public bool IntradaySupported
        {
            get => (bool)GetValue(IntradaySupportedProperty);
            set => SetValue(IntradaySupportedProperty, value);
        }

        /// <summary>
        /// Only the switch to false is handled. Setting the property back to true leaves the
        /// existing filter on the aggregation combo box.
        /// </summary>
        private static void OnIntradaySupportedPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is DateOptionsControl @this && !@this.IntradaySupported)
            {
                // The filter hides Intraday from the combo box view without removing it from
                // SupportedAggregations.
                @this._aggregationChooser.Items.Filter = item => (AggregationType)item != AggregationType.Intraday;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when the user picks another aggregation or when the seasonal mode changes. Both
        /// change the value AggregationSpec returns.
        /// </summary>
        public event AggregationInfoChangedHandler AggregationSpecChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Event handlers

        /// <summary>
        /// Runs for every property change on State.
        /// </summary>
        private void OnStatePropertychanged([SuppressMessage("Style",
            "IDE0060:Remove unused parameter", Justification = "For compatibility with usage.")] object sender, PropertyChangedEventArgs e)
        {
            // Skipped while BuildStateFromDateOptions runs, because that method is called from the
            // DateOptions setter, which raises the DateOptions change once at the end.
            if (_dateOptionBuildState == 0)
            {
                PropertyChanged?.Invoke(this, nameof(DateOptions));
            }

            // The seasonal mode is an input to AggregationSpec, so a change to it is also reported
            // as an aggregation change. This is not suppressed during BuildStateFromDateOptions.
            if (e.MatchesWith(nameof(State.SeasonalModeChooser)))
            {
                AggregationSpecChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Handles the aggregation combo box. The sender must be a ComboBox whose selected item is
        /// an AggregationType, or the cast fails.
        /// </summary>
        private void OnAggregationChooserSelectionChanged([SuppressMessage("Style",
            "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] object sender, [SuppressMessage("Style",
                "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            // Copies the selection into the AggregationChooser dependency property before
            // listeners are told, so they read the new value.
            AggregationChooser = (AggregationType)combo.SelectedItem;

            AggregationSpecChanged?.Invoke(this);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Searches direct children only and compares Tag as a string. It returns null if no child
        /// matches or if the match is not of type T. The recursive search used elsewhere is
        /// FindChildByTagRecursive.
        /// </summary>
        private T FindChildByTag<T>(UIElementCollection collection, string tag) where T : class
        {
            return collection.Cast<FrameworkElement>()
                .FirstOrDefault(c => (string)c.Tag == tag) as T;
        }

        #endregion

        /// <summary>
        /// Writes _dateOptions into State and State2. Each aggregation type fills only its own
        /// group of properties, and groups for other periods keep their old values.
        /// </summary>
        private void BuildStateFromDateOptions()
        {
            (DependencyProperty, DependencyProperty) ThrowNotSupportedException(string msg)
            {
                ExceptionHelpers.ThrowNotSupported(msg);
                return default;
            }

            try
            {
                // Raises the build counter so OnStatePropertychanged stops announcing DateOptions
                // changes for each write. The finally block lowers it even if a case throws.
                _dateOptionBuildState++;

                var state = State;
                var h = State2;

                // The include-current-bar flag is only stored when the range has no fixed end
                // date, because skipping the current bar only applies to ranges that run up to
                // now. SkipCurrentBar true is stored as 1.
                if (_dateOptions.SelectedPeriod != AggregationType.SeasonalType && _dateOptions.EndDate == null)
                {
                    state.SetIncludeProperty(_dateOptions.SelectedPeriod, _dateOptions.SkipCurrentBar ? 1 : 0);
                }

                // The weekly start day is copied for every aggregation type, not only Weekly.
                h.WeeklyStartDay = _dateOptions.WeeklyStartDay;

                switch (_dateOptions.SelectedPeriod)
                {
                    case AggregationType.Daily:
                        h.DailyModeChooser = (int)_dateOptions.SelectedSpecType;

                        // For Last, NumOfPeriods is read with .Value, so it must have a value. The
                        // break leaves the Daily case before the weekend handling below.
                        if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.Last)
                        {
                            h.DailyPeriodDateEnd = _dateOptions.EndDate;
                            h.DailyLastBarsFrom = _dateOptions.NumOfPeriods.Value;
                            h.DailyLastMode = _dateOptions.DailyLastMode;
                            break;
                        }

                        // When set, DailyRangeIncludeWeekends overrides DailyLastMode on the
                        // caller's options object itself, not only in State2.
                        if (_dateOptions.DailyRangeIncludeWeekends.HasValue)
                        {
                            if (_dateOptions.DailyRangeIncludeWeekends.Value)
                            {
                                _dateOptions.DailyLastMode = DailyLastMode.IncludingWeekends;
                            }
                            else
                            {
                                _dateOptions.DailyLastMode = DailyLastMode.ExcludingWeekends;
                            }
                        }

                        // DateRange stores fixed dates, while any other spec type stores the range
                        // addresses.
                        h.DailyLastMode = _dateOptions.DailyLastMode;

                        if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.DateRange)
                        {
                            h.DailyDateBegin = _dateOptions.StartDate;
                            h.DailyDateEnd = _dateOptions.EndDate;
                        }
                        else
                        {
                            h.DailyStartRange = _dateOptions.StartDateRange;
                            h.DailyEndRange = _dateOptions.EndDateRange;
                        }
                        break;

                    case AggregationType.Weekly:
                    case AggregationType.Monthly:
                    case AggregationType.Quarterly:
                    case AggregationType.Yearly:
                        // Chooses which mode property of DateOptionsState belongs to the period.
                        // The four case labels above make the null arm unreachable here.
                        DependencyProperty modeDependencyProp = _dateOptions.SelectedPeriod switch
                        {
                            AggregationType.Weekly => DateOptionsState.WeeklyModeChooserProperty,
                            AggregationType.Monthly => DateOptionsState.MonthlyModeChooserProperty,
                            AggregationType.Quarterly => DateOptionsState.QuarterlyModeChooserProperty,
                            AggregationType.Yearly => DateOptionsState.YearlyModeChooserProperty,
                            _ => null
                        };

                        // The spec type is stored as its integer value, which the mode chooser
                        // properties hold.
                        state.SetValue(modeDependencyProp, (int)_dateOptions.SelectedSpecType);

                        switch (_dateOptions.SelectedSpecType)
                        {
                            case HistoryRequestSpecType.Last:
                                // Each spec type picks a matching pair of period-specific
                                // properties, so one code path serves Weekly, Monthly, Quarterly
                                // and Yearly. The throwing local function supplies the fallback
                                // arm's tuple type.
                                var (dayProperty, lastBarsFromDependencyProp) = _dateOptions.SelectedPeriod switch
                                {
                                    AggregationType.Weekly => (DateOptionsState.WeeklyPeriodDateEndProperty, DateOptionsState.WeeklyLastBarsFromProperty),
                                    AggregationType.Monthly => (DateOptionsState.MonthlyPeriodDateEndProperty, DateOptionsState.MonthlyLastBarsFromProperty),
                                    AggregationType.Quarterly => (DateOptionsState.QuarterlyPeriodDateEndProperty, DateOptionsState.QuarterlyLastBarsFromProperty),
                                    AggregationType.Yearly => (DateOptionsState.YearlyPeriodDateEndProperty, DateOptionsState.YearlyLastBarsFromProperty),
                                    _ => ThrowNotSupportedException($"Missing case - {_dateOptions.SelectedPeriod}.")
                                };
                                // SetValue is used here because the properties are chosen at run
                                // time. The named properties used in other cases cannot be picked
                                // that way.
                                state.SetValue(dayProperty, _dateOptions.EndDate);
                                state.SetValue(lastBarsFromDependencyProp, _dateOptions.NumOfPeriods);
                                break;

                            case HistoryRequestSpecType.DateRange:
                                var (dateBeginDependencyProp, dateEndDependencyProp) = _dateOptions.SelectedPeriod switch
                                {
                                    AggregationType.Weekly => (DateOptionsState.WeeklyDateBeginProperty, DateOptionsState.WeeklyDateEndProperty),
                                    AggregationType.Monthly => (DateOptionsState.MonthlyDateBeginProperty, DateOptionsState.MonthlyDateEndProperty),
                                    AggregationType.Quarterly => (DateOptionsState.QuarterlyDateBeginProperty, DateOptionsState.QuarterlyDateEndProperty),
                                    AggregationType.Yearly => (DateOptionsState.YearlyDateBeginProperty, DateOptionsState.YearlyDateEndProperty),
                                    _ => ThrowNotSupportedException($"Missing case - {_dateOptions.SelectedPeriod}.")
                                };
                                state.SetValue(dateBeginDependencyProp, _dateOptions.StartDate);
                                state.SetValue(dateEndDependencyProp, _dateOptions.EndDate);
                                break;

                            case HistoryRequestSpecType.ExtendedRange:
                                var (startRangeDependencyProp, endRangeDependencyProp) = _dateOptions.SelectedPeriod switch
                                {
                                    AggregationType.Weekly => (DateOptionsState.WeeklyStartRangeProperty, DateOptionsState.WeeklyEndRangeProperty),
                                    AggregationType.Monthly => (DateOptionsState.MonthlyStartRangeProperty, DateOptionsState.MonthlyEndRangeProperty),
                                    AggregationType.Quarterly => (DateOptionsState.QuarterlyStartRangeProperty, DateOptionsState.QuarterlyEndRangeProperty),
                                    AggregationType.Yearly => (DateOptionsState.YearlyStartRangeProperty, DateOptionsState.YearlyEndRangeProperty),
                                    _ => ThrowNotSupportedException($"Missing case - {_dateOptions.SelectedPeriod}.")
                                };
                                state.SetValue(startRangeDependencyProp, _dateOptions.StartDateRange);
                                state.SetValue(endRangeDependencyProp, _dateOptions.EndDateRange);
                                break;

                            default:
                                ExceptionHelpers.ThrowArgument("Unknown request spec type");
                                break;
                        }
                        break;

                    case AggregationType.Intraday:
                        var s = State;

                        s.IntradayModeChooser = (int)_dateOptions.SelectedSpecType;
                        s.IntradayCompression = _dateOptions.IntradayCompression;

                        switch (_dateOptions.SelectedSpecType)
                        {
                            case HistoryRequestSpecType.Last:
                                s.IntradayPeriods = _dateOptions.NumOfPeriods;
                                break;

                            case HistoryRequestSpecType.DateRange:
                                s.IntradayDateBegin = _dateOptions.StartDate;
                                s.IntradayDateEnd = _dateOptions.EndDate;
                                break;

                            case HistoryRequestSpecType.ExtendedRange:
                                s.IntradayStartRange = _dateOptions.StartDateRange;
                                s.IntradayEndRange = _dateOptions.EndDateRange;
                                break;
                        }

                        s.UseLocalTime = _dateOptions.UseLocalTime ? 1 : 0;
                        break;

                    case AggregationType.SeasonalType:
                        // Joins the years with ", ". For example, years 2019 and 2020 become
                        // "2019, 2020", the same format BuildDateOptionsFromState writes back into
                        // the years box.
                        var years = _dateOptions.SeasonalYears.Aggregate(string.Empty, (acc, i) => string.IsNullOrEmpty(acc) ? i.ToString() : acc + ", " + i.ToString());

                        // The seasonal range is stored as its integer value. AggregationSpec maps
                        // that value back with 0 for Daily, 1 for Weekly and 2 for Monthly.
                        state.SeasonalModeChooser = (int)_dateOptions.SelectedSeasonalRange;

                        var (seasonalBeginProperty, seasonalEndProperty) = _dateOptions.SelectedSeasonalRange switch
                        {
                            SeasonalType.Daily => (DateOptionsState.SeasonalDailyBeginProperty, DateOptionsState.SeasonalDailyEndProperty),
                            SeasonalType.Weekly => (DateOptionsState.SeasonalWeeklyBeginProperty, DateOptionsState.SeasonalWeeklyEndProperty),
                            SeasonalType.Monthly => (DateOptionsState.SeasonalMonthlyBeginProperty, DateOptionsState.SeasonalMonthlyEndProperty),
                            _ => ThrowNotSupportedException($"Missing case - {_dateOptions.SelectedSeasonalRange}.")
                        };

                        state.SetValue(seasonalBeginProperty, _dateOptions.SeasonalStart);
                        state.SetValue(seasonalEndProperty, _dateOptions.SeasonalEnd);

                        state.SeasonalYears = years;
                        break;
                }

                // The aggregation choice is written after the per-period values for every period
                // type.
                h.AggregationChooser = _dateOptions.SelectedPeriod;
            }
            finally
            {
                // Lowered in finally so that one failed build cannot leave change notifications
                // switched off for good.
                _dateOptionBuildState--;
            }
        }

        /// <summary>
        /// Reads the visible controls into _dateOptions and validates them, raising argument errors
        /// for missing or bad input. When it succeeds, it stores the current State and State2 in
        /// the per-window caches.
        /// </summary>
        private void BuildDateOptionsFromState()
        {
            // The period comes from the aggregation combo box selection, while the panel lookup
            // below uses State2.AggregationChooser.
            _dateOptions.SelectedPeriod = (AggregationType)_aggregationChooser.SelectedItem;
            _dateOptions.WeeklyStartDay = State2.WeeklyStartDay;

            // The main panel holds one StackPanel per aggregation type, tagged with that type.
            // This line assumes one matches the current choice.
            var panel = _mainPanel.Children.OfType<StackPanel>().FirstOrDefault(panel => panel.Tag is AggregationType raw && raw == State2.AggregationChooser);
            var selector = panel.Children.OfType<Selector>().FirstOrDefault();
            // Inside that StackPanel, the Panel children are taken in the same order as the
            // selector's items, so the selector's index picks the visible sub-panel. The Tag of
            // that sub-panel holds the spec type, or the seasonal type for seasonal mode.
            var container = panel.Children.OfType<Panel>().ElementAt(selector.SelectedIndex);
            // The first nested panel holds the actual input controls that are looked up by tag
            // below.
            var gridContainer = container.Children.OfType<Panel>().FirstOrDefault();

            var state = State;

            // Returns the compression after the 1 to 240 range check. For example, a stored 5 is
            // returned, while a stored 0 raises an argument error.
            int IntradayCompressionNumber()
            {
                if (state != null)
                {
                    if (state.IntradayCompression is int number)
                    {
                        return IntradayCompression(number);
                    }
                }
                else
                {
                    if (int.TryParse(gridContainer.FindChildByTagRecursive<ComboBox>("Compression").Text, out int number))
                    {
                        return IntradayCompression(number);
                    }
                }

                ExceptionHelpers.ThrowArgument("Intraday compression is not valid.");
                return 0;
            }

            // Intraday reads compression, spec-specific values, local-time and skip-bar flags.
            // Other periods clear the compression.
            if (_dateOptions.SelectedPeriod == AggregationType.Intraday)
            {
                _dateOptions.SelectedSpecType = (HistoryRequestSpecType)container.Tag;
                // Read before the spec switch, so an invalid compression fails before the range
                // inputs are checked.
                _dateOptions.IntradayCompression = IntradayCompressionNumber();

                switch (_dateOptions.SelectedSpecType)
                {
                    case HistoryRequestSpecType.Last:
                        if (int.TryParse(gridContainer.FindChildByTagRecursive<TextBox>("Periods").Text, out int x))
                        {
                            // Negative input is made positive, so "-50" gives 50 periods.
                            // Non-numeric text raises an argument error.
                            _dateOptions.NumOfPeriods = Math.Abs(x);
                        }
                        else
                        {
                            ExceptionHelpers.ThrowArgument("Intraday range is not valid.");
                        }
                        break;

                    case HistoryRequestSpecType.DateRange:
                        var startDatePicker = FindChildByTag<LinkButtonDatePicker>(gridContainer.Children, "DateBegin");
                        _dateOptions.StartDate = startDatePicker.SelectedDate;
                        var endDatePicker = FindChildByTag<LinkButtonDatePicker>(gridContainer.Children, "DateEnd");
                        _dateOptions.EndDate = endDatePicker.SelectedDate;
                        break;

                    case HistoryRequestSpecType.ExtendedRange:
                        var startRangePicker = FindChildByTag<ButtonRangePicker>(gridContainer.Children, "DateRangeDailyBegin");
                        _dateOptions.StartDateRange = startRangePicker.SelectedAddress;
                        var endRangePicker = FindChildByTag<ButtonRangePicker>(gridContainer.Children, "DateRangeDailyEnd");
                        _dateOptions.EndDateRange = endRangePicker.SelectedAddress;
                        // The dynamic dates are computed only after both range addresses are
                        // stored on _dateOptions, which is passed to the calculation.
                        _dateOptions.StartDate = DateOptionsExtensions.GetDynamicStartDate(_dateOptions).Item1;
                        _dateOptions.EndDate = DateOptionsExtensions.GetDynamicEndDate(_dateOptions).Item1;
                        break;

                    default:
                        ExceptionHelpers.ThrowNotSupported();
                        break;
                }

                var p = FindChildByTag<ComboBox>(gridContainer.Children, "UseLocalTime");
                // Index 0 of the UseLocalTime combo box means no local time. A missing combo box
                // also gives false.
                _dateOptions.UseLocalTime = p != null && p.SelectedIndex != 0;

                var comboSkipBar = gridContainer.FindChildByTagRecursive<ComboBox>("IncludeCurrentBar");
                // Index 1 of the include combo box means the current bar is skipped.
                _dateOptions.SkipCurrentBar = comboSkipBar.SelectedIndex == 1;
            }
            else
            {
                // Cleared so an intraday compression from an earlier read does not carry over to a
                // non-intraday request.
                _dateOptions.IntradayCompression = null;
                if (_dateOptions.SelectedPeriod == AggregationType.SeasonalType)
                {
                    // In seasonal mode the sub-panel Tag is a SeasonalType instead of a request
                    // spec type.
                    _dateOptions.SelectedSeasonalRange = (SeasonalType)container.Tag;
                    _dateOptions.SeasonalStart = gridContainer.FindChildByTagRecursive<SeasonalPicker>("DateBegin").DayAndMonth;
                    _dateOptions.SeasonalEnd = gridContainer.FindChildByTagRecursive<SeasonalPicker>("DateEnd").DayAndMonth;
                    // Both seasonal pickers must have a day and month. The values are stored on
                    // _dateOptions before they are checked.
                    if (_dateOptions.SeasonalStart == null)
                    {
                        ExceptionHelpers.ThrowArgument("Seasonal start date is not defined.");
                    }
                    if (_dateOptions.SeasonalEnd == null)
                    {
                        ExceptionHelpers.ThrowArgument("Seasonal end date is not defined.");
                    }

                    var yc = gridContainer.FindChildByTagRecursive<YearsPickerControl>("YearsCollection");

                    var yearsString = yc.Text;

                    // An empty years box is only an error when seasonal year selection is enabled.
                    if (string.IsNullOrEmpty(yearsString))
                    {
                        if (EnableSeasonalYearSelection)
                        {
                            ExceptionHelpers.ThrowArgument("Seasonal years parameter is not defined.");
                        }
                    }
                    else
                    {
                        // Expands two-digit years. Values from 40 to 99 go to the 1900s and 0 to
                        // 39 go to the 2000s, so 98 becomes 1998 and 5 becomes 2005. Larger values
                        // pass through unchanged.
                        int YearSelector(string str)
                        {
                            var year = int.Parse(str);
                            if (year < 100)
                            {
                                // Assumming if YY >= 40 it means 1900s and all other cases 2000s.
                                if (year >= 40)
                                {
                                    year += 1900;
                                }
                                else
                                {
                                    year += 2000;
                                }
                            }
                            return year;
                        }
                        // Splits on commas, spaces and semicolons. It keeps tokens that parse as
                        // whole numbers that are below 100 or above 1900. For example, "98, 05;
                        // 2010 1850" gives 1998, 2005 and 2010, while empty tokens and 1850 are
                        // dropped.
                        _dateOptions.SeasonalYears = yearsString.Split(new char[] { ',', ' ', ';' })
                            .Where(i => int.TryParse(i, out var dt) && dt >= 0 && (dt < 100 || dt > 1900))
                            .Select(YearSelector).ToArray();
                        // Writes the cleaned list back to the box, so the user sees "1998, 2005,
                        // 2010" for the example above.
                        yc.Text = _dateOptions.SeasonalYears.Aggregate("", (acc, i) => string.IsNullOrEmpty(acc) ? $"{i}" : $"{acc}, {i}");

                        // Raises an error when every token was filtered out.
                        if (_dateOptions.SeasonalYears.Length == 0)
                        {
                            ExceptionHelpers.ThrowArgument("Seasonal years parameter is not defined.");
                        }
                    }
                }
                else
                {
                    _dateOptions.SelectedSpecType = (HistoryRequestSpecType)container.Tag;

                    // For periods other than intraday and seasonal, each spec type stores the
                    // daily-last mode and the dates, and computes SkipCurrentBar from the end date
                    // and include combo box.
                    if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.Last)
                    {
                        if (int.TryParse(FindChildByTag<TextBox>(gridContainer.Children, "Periods")?.Text, out int i))
                        {
                            _dateOptions.NumOfPeriods = Math.Abs(i);
                        }
                        else
                        {
                            ExceptionHelpers.ThrowArgument("Number of bars is not defined.");
                        }

                        // When there is no DailyLastMode combo box or it has no DailyLastMode
                        // selected, Last falls back to TradingDays, and the two range types fall
                        // back to IncludingWeekends.
                        _dateOptions.DailyLastMode = GetSelectedDailyLastMode(DailyLastMode.TradingDays);
                        var endDatePicker = FindChildByTag<LinkButtonDatePicker>(gridContainer.Children, "DateEnd");
                        _dateOptions.EndDate = endDatePicker.SelectedDate;

                        var comboSkipBar = gridContainer.FindChildByTagRecursive<ComboBox>("IncludeCurrentBar");
                        // The current bar is only skipped when no end date is chosen and the
                        // include combo box is at index 1. A missing combo box gives false.
                        _dateOptions.SkipCurrentBar = endDatePicker.SelectedDate == null && comboSkipBar?.SelectedIndex == 1;
                    }
                    else if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.DateRange)
                    {
                        // Range modes read their skip choice from the IncludeCurrentBarRange combo
                        // box, not from IncludeCurrentBar.
                        _dateOptions.DailyLastMode = GetSelectedDailyLastMode(DailyLastMode.IncludingWeekends);
                        _dateOptions.StartDate = FindChildByTag<LinkButtonDatePicker>(gridContainer.Children, "DateBegin").SelectedDate;
                        var endDatePicker = FindChildByTag<LinkButtonDatePicker>(gridContainer.Children, "DateEnd");
                        _dateOptions.EndDate = endDatePicker.SelectedDate;

                        var comboSkipBar = gridContainer.FindChildByTagRecursive<ComboBox>("IncludeCurrentBarRange");
                        _dateOptions.SkipCurrentBar = endDatePicker.SelectedDate == null && comboSkipBar?.SelectedIndex == 1;
                    }
                    else if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.ExtendedRange)
                    {
                        _dateOptions.DailyLastMode = GetSelectedDailyLastMode(DailyLastMode.IncludingWeekends);

                        var startRangePicker = FindChildByTag<ButtonRangePicker>(gridContainer.Children, "DateRangeDailyBegin");
                        _dateOptions.StartDateRange = startRangePicker.SelectedAddress;
                        var endRangePicker = FindChildByTag<ButtonRangePicker>(gridContainer.Children, "DateRangeDailyEnd");
                        _dateOptions.EndDateRange = endRangePicker.SelectedAddress;

                        var comboSkipBar = gridContainer.FindChildByTagRecursive<ComboBox>("IncludeCurrentBarRange");
                        _dateOptions.SkipCurrentBar = endRangePicker.SelectedAddress == null && comboSkipBar?.SelectedIndex == 1;

                        _dateOptions.StartDate = DateOptionsExtensions.GetDynamicStartDate(_dateOptions).Item1;
                        _dateOptions.EndDate = DateOptionsExtensions.GetDynamicEndDate(_dateOptions).Item1;
                    }
                }
            }

            // Runs only after every check above has passed, so the caches only receive state read
            // from valid input. This line needs the control to be inside a window.
            var name = Window.GetWindow(this).GetType().Name;
            __sharedStates[name] = State;
            __sharedStates2[name] = State2;
        }

        /// <summary>
        /// Accepts 1 to 240 inclusive. For example, 60 is returned unchanged, while 0 or 300 raises
        /// an argument error.
        /// </summary>
        private static int IntradayCompression(int compression)
        {
            if (compression < 1 || compression > 240)
            {
                ExceptionHelpers.ThrowArgument("Intraday compression value is out of range. Allowed range is 1 to 240.");
            }

            return compression;
        }

        /// <summary>
        /// Value converter behind VisibleIfRequestTypeEquals, used to show only the sub-panel that
        /// matches a request spec type.
        /// </summary>
        private sealed class HistoryRequestSpecTypeConverter : IValueConverter
        {
            public object Convert(object value, [SuppressMessage("Style",
                "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] Type targetType, object parameter, [SuppressMessage("Style",
                    "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] CultureInfo culture)
            {
                // Visible when the bound spec type equals the converter parameter, and Collapsed
                // otherwise.
                if (value is HistoryRequestSpecType path && parameter is HistoryRequestSpecType strIimage)
                {
                    return path != strIimage ? VisibilityBoxes.Collapsed : VisibilityBoxes.Visible;
                }

                // Returned when either input is not a HistoryRequestSpecType, so the binding uses
                // its fallback value.
                return DependencyProperty.UnsetValue;
            }

            /// <summary>
            /// Converting back is not implemented, so bindings that use this converter must be
            /// one-way.
            /// </summary>
            public object ConvertBack([SuppressMessage("Style",
                "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] object value, [SuppressMessage("Style",
                    "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] Type targetType, [SuppressMessage("Style",
                        "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] object parameter, [SuppressMessage("Style",
                            "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] CultureInfo culture)
            {
                ExceptionHelpers.ThrowNotImplemented();
                return null;
            }
        }

        #region Chart Command methods

        /// <summary>
        /// Shows the flash box. OnBorderVisibilityAnimationCompleted hides it again.
        /// </summary>
        public void StartFlashingBorderAnimation()
        {
            _flashUpdateBox.Visibility = Visibility.Visible;
        }

        private void OnBorderVisibilityAnimationCompleted([SuppressMessage("Style",
            "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] object sender, [SuppressMessage("Style",
                "IDE0060:Remove unused parameter", Justification = "Arguments are required by runtime XAML.")] EventArgs e)
        {
            // Hidden rather than Collapsed, so the box keeps its layout space between flashes.
            _flashUpdateBox.Visibility = Visibility.Hidden;
        }

        #endregion

        /// <summary>
        /// Uses the same panel lookup as BuildDateOptionsFromState to find the visible input grid,
        /// then reads its DailyLastMode combo box.
        /// </summary>
        private DailyLastMode GetSelectedDailyLastMode(DailyLastMode fallbackMode)
        {
            var selectedPanel = _mainPanel.Children.OfType<StackPanel>()
                .FirstOrDefault(panel => panel.Tag is AggregationType raw && raw == State2.AggregationChooser);

            var selector = selectedPanel.Children.OfType<Selector>().FirstOrDefault();
            // Takes the sub-panel at the selector's index, then the first panel inside it, which
            // is the grid of input controls.
            var container = selectedPanel.Children.OfType<Panel>().ElementAt(selector.SelectedIndex).Children.OfType<Panel>().FirstOrDefault();

            // Returns the fallback when the grid or combo box is missing, or when the selected
            // item is not a DailyLastMode.
            return container?.FindChildByTagRecursive<ComboBox>("DailyLastMode")?.SelectedItem is DailyLastMode selectedMode ? selectedMode : fallbackMode;
        }

        /// <summary>
        /// A single shared converter instance exposed for XAML bindings.
        /// </summary>
        public static IValueConverter VisibleIfRequestTypeEquals { get; } = new HistoryRequestSpecTypeConverter();
    }
}
