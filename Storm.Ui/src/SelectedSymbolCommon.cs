/*
 * Holds the options a user picks for one market symbol: lead/lag, rollover by days or by a
 * commodity root symbol, an ISO hour filter, week start day and option volatility. From these it
 * builds a SymbolData and a short summary text. Each setter raises change notifications for itself
 * and for the summaries it affects. For commodity rollover, the list of root symbols is loaded
 * from the connection only when first needed. A rollover symbol name that arrives before that list
 * is kept as pending and turned into a list index once the list is filled.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Layout;
using static QuadeRex.Text.StringExtensions;

namespace Storm.Ui
{
    /// <summary>
    /// Shares its state between the public properties, which a UI binds to, and the root-symbol
    /// loading path (PermissionedRoots, UpdateRootsLoader, OnRootsPropertyChanged, UpdateRoots),
    /// which rewrites _roots as loading proceeds.
    /// </summary>
    public class SelectedSymbolCommon : SelectedSymbolBase, WithSynchronizationStatus
    {
        private int _leadLagDays;
        private LeadLagType _leadLagType;

        /// <summary>
        /// Rollover symbol name not yet matched against _roots; it is cleared once
        /// RolloverSymbolIndex finds it in a loaded list.
        /// </summary>
        private string _selectedRolloverSymbol;
        private double? _selectedOptionVolatility;

        private BasicIsoOption _isoOption = BasicIsoOption.All;
        /// <summary>
        /// Single range option instance: IsoOptions yields this same object, so a selected range
        /// keeps its From/To values and its change events reach OnIsoRangePropertyChanged.
        /// </summary>
        private readonly RangeIsoOption _isoRange = new RangeIsoOption();

        private RolloverTypes _rolloverType;
        private int _rolloverDays;
        private int _rolloverSymbolIndex;
        private int? _weekStartDay;

        private readonly SuppressableObservableCollection<MarketSymbol> _roots;
        private readonly ReadOnlyObservableCollectionEx<MarketSymbol> _readOnlyRoots;
        /// <summary>
        /// Set after the first request for roots, so the connection is asked for them at most once
        /// per instance, even if that request ends in an error.
        /// </summary>
        private bool _rootsRequested;
        private LiveRootSymbols _rootsLoader;
        /// <summary>
        /// Tracks the loader while it is running; starts as Complete because no load is under way.
        /// </summary>
        private readonly CombinedSynchronizationStatus _rootsLoaderStatus;
        private SynchronizationStatus _status;

        public SelectedSymbolCommon(SymbolResolutionResult leaf, MarketConnection connection, SymbolSelectionContext selectionContext = SymbolSelectionContext.History)
            : base(leaf, connection, SymbolPrecision.Hourly)
        {
            SelectionContext = selectionContext;
            _roots = new SuppressableObservableCollection<MarketSymbol>();
            _readOnlyRoots = new ReadOnlyObservableCollectionEx<MarketSymbol>(_roots);
            _rootsLoaderStatus = new CombinedSynchronizationStatus(SynchronizationStatus.Complete);
            _isoRange.PropertyChanged += OnIsoRangePropertyChanged;
        }

        /// <summary>
        /// Restores saved options from symbolData; the ISO range handler is attached before the
        /// range values are copied in.
        /// </summary>
        public SelectedSymbolCommon(SymbolResolutionResult leaf, MarketConnection connection, SymbolData symbolData, SymbolSelectionContext selectionContext = SymbolSelectionContext.History)
            : base(leaf, connection, symbolData, SymbolPrecision.Hourly)
        {
            SelectionContext = selectionContext;
            WeekStartDay = symbolData.WeekStartDay;
            _selectedOptionVolatility = symbolData.OptionVolatility;
            _roots = new SuppressableObservableCollection<MarketSymbol>();
            _readOnlyRoots = new ReadOnlyObservableCollectionEx<MarketSymbol>(_roots);
            _rootsLoaderStatus = new CombinedSynchronizationStatus(SynchronizationStatus.Complete);
            _isoRange.PropertyChanged += OnIsoRangePropertyChanged;

            // Both values are set through the properties, so they raise change notifications even
            // during construction.
            if (symbolData.LeadLag != null)
            {
                LeadLagDays = symbolData.LeadLag.Periods;
                LeadLagType = (int)symbolData.LeadLag.Type;
            }
            if (symbolData.Rollover != null)
            {
                // Days takes priority: when both Days and RolloverSymbol are present, the rollover
                // is restored as by-days.
                if (symbolData.Rollover.Days != null)
                {
                    RolloverDays = (int)symbolData.Rollover.Days;
                    RolloverType = (int)RolloverTypes.ByDays;
                }
                else if (symbolData.Rollover.RolloverSymbol != null)
                {
                    // The pending name is stored before RolloverType is set, because setting
                    // ByCommodity starts the roots load, and the later index lookup needs the
                    // name.
                    _selectedRolloverSymbol = symbolData.Rollover.RolloverSymbol;
                    RolloverType = (int)RolloverTypes.ByCommodity;
                }
            }

            if (symbolData.IsoParams != null)
            {
                if (symbolData.IsoParams.IsoType == ISOType.Range)
                {
                    _isoRange.From = symbolData.IsoParams.From;
                    _isoRange.To = symbolData.IsoParams.To;
                    _isoOption = _isoRange;
                }
                else
                {
                    // ISOType.All and any type not listed keep the default BasicIsoOption.All.
                    switch (symbolData.IsoParams.IsoType)
                    {
                        case ISOType.Peak:
                            _isoOption = BasicIsoOption.Peak;
                            break;
                        case ISOType.OffPeak:
                            _isoOption = BasicIsoOption.OffPeak;
                            break;
                        case ISOType._2X16:
                            _isoOption = BasicIsoOption._2X16;
                            break;
                        case ISOType._2X24:
                            _isoOption = BasicIsoOption._2X24;
                            break;
                        case ISOType._2X8:
                            _isoOption = BasicIsoOption._2X8;
                            break;
                        case ISOType._5X24:
                            _isoOption = BasicIsoOption._5X24;
                            break;
                        case ISOType._5X8:
                            _isoOption = BasicIsoOption._5X8;
                            break;
                        case ISOType._7X16:
                            _isoOption = BasicIsoOption._7X16;
                            break;
                        case ISOType._7X8:
                            _isoOption = BasicIsoOption._7X8;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Empty hook that derived classes may override; nothing in this class calls it.
        /// </summary>
        protected virtual void OnSelectionErrorInfoSet(string errorDescription, Exception e = null)
        {
        }

        public virtual SynchronizationStatus Status
        {
            get { return _status; }
            protected set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }
        public string ErrorMessage { get; protected set; }

        public WithSynchronizationStatus RootsLoaderStatus
        {
            get { return _rootsLoaderStatus; }
        }

        /// <summary>
        /// Reading this property is what starts the roots load: the first read while rollover is
        /// ByCommodity asks the connection's RootSymbolsFacet for the roots.
        /// </summary>
        public ReadOnlyObservableCollectionEx<MarketSymbol> PermissionedRoots
        {
            get
            {
                if (_rolloverType == RolloverTypes.ByCommodity && !_rootsRequested)
                {
                    UpdateRootsLoader(Connection.AsFacet<RootSymbolsFacet>().GetRootSymbols());
                    _rootsRequested = true;
                }
                return _readOnlyRoots;
            }
        }

        /// <summary>
        /// Swaps the active loader. The old loader is unhooked, disposed and removed from the
        /// combined status. A loader that is already complete is handled at once. Otherwise the
        /// list shows a loading placeholder until the loader's status changes.
        /// </summary>
        private void UpdateRootsLoader(LiveRootSymbols value)
        {
            if (_rootsLoader == value)
            {
                return;
            }
            if (_rootsLoader != null)
            {
                _rootsLoader.PropertyChanged -= OnRootsPropertyChanged;
                _rootsLoader.Dispose();
                _rootsLoaderStatus.Remove(_rootsLoader);
            }
            _rootsLoader = value;
            if (_rootsLoader != null)
            {
                if (_rootsLoader.Status == SynchronizationStatus.Complete)
                {
                    // Handling a complete loader here also ends with UpdateRootsLoader(null) in
                    // the handler's finally block, so _rootsLoader is null again when this call
                    // continues.
                    OnRootsPropertyChanged(_rootsLoader, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                }
                else
                {
                    UpdateRoots(new LoadingPlaceholder().AsEnumerable());
                    _rootsLoader.PropertyChanged += OnRootsPropertyChanged;
                    _rootsLoaderStatus.Add(_rootsLoader);
                    // The placeholder makes the list one entry long, so RolloverSymbolIndex now
                    // clamps to 0 and bound views need to re-read it.
                    OnPropertyChanged(nameof(RolloverSymbolIndex));
                }
            }
            OnPropertyChanged(nameof(RootsLoaderStatus));
            OnPropertyChanged(nameof(PermissionedRoots));
        }

        /// <summary>
        /// Resets _roots inside a suppression section, so listeners get the new contents as one
        /// reset instead of one event per item.
        /// </summary>
        private void UpdateRoots(IEnumerable<MarketSymbol> roots = null)
        {
            using (_roots.SuppressUpdatesSection())
            {
                _roots.ResetWith(roots ?? EmptyEnumerable<MarketSymbol>.Instance);
                if (roots != null)
                {
                    // Force index adjustment when there is a new non-empty list of symbols.
                    var unused = RolloverSymbolIndex;
                }
            }
        }

        /// <summary>
        /// Collects the current selections into a builder; LeadLag, Rollover and the ISO params are
        /// null when nothing is chosen, and the builder is left to handle that.
        /// </summary>
        protected virtual SymbolDataBuilder GetSymbolDataBuilder()
        {
            SymbolDataBuilder result = new SymbolDataBuilder
            {
                Symbol = Leaf.Symbol,
                LeadLag = LeadLag,
                Rollover = Rollover,
                WeekStartDay = WeekStartDay,
                OptionVolatility = _selectedOptionVolatility,
            };
            var conversions = GetConversionsBuilder();
            result.Conversions = new Conversions(conversions);
            result.IsoParams = GetIsoOptions();
            return result;
        }

        /// <summary>
        /// The query context is not used; the result depends only on the current selections.
        /// </summary>
        public override SymbolData AsSymbolData(in QueryContext queryContext)
        {
            return new SymbolData(GetSymbolDataBuilder());
        }

        /// <summary>
        /// Returns null unless EndIsoOption is set, which requires the "is" security type. Named
        /// hour sets map directly to their ISOType. Any other type becomes From/To parameters when
        /// it is a RangeIsoOption, and null otherwise.
        /// </summary>
        public ISOParams GetIsoOptions()
        {
            if (EndIsoOption == null)
            {
                return null;
            }

            switch (EndIsoOption.Type)
            {
                case ISOType.All:
                case ISOType.Peak:
                case ISOType.OffPeak:
                case ISOType._7X8:
                case ISOType._7X16:
                case ISOType._2X16:
                case ISOType._2X24:
                case ISOType._2X8:
                case ISOType._5X24:
                case ISOType._5X8:
                    return ISOParams.Make(EndIsoOption.Type);
                default:
                    return EndIsoOption is RangeIsoOption isoOption ? ISOParams.Make(isoOption.From, isoOption.To) : null;
            }
        }

        /// <summary>
        /// Acts only on status changes from the current loader. InProcess is ignored. Complete
        /// fills the list and Error shows one error placeholder. In every case the loader is then
        /// detached and disposed.
        /// </summary>
        private void OnRootsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender != _rootsLoader || !WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e))
            {
                return;
            }
            if (_rootsLoader.Status == SynchronizationStatus.InProcess)
            {
                return;
            }
            try
            {
                // Clearing first means a status other than Complete or Error still leaves an empty
                // list.
                _roots.Clear();
                switch (_rootsLoader.Status)
                {
                    case SynchronizationStatus.Complete:
                        UpdateRoots(_rootsLoader.Roots);
                        break;
                    case SynchronizationStatus.Error:
                        UpdateRoots(new ErrorMessagePlaceholder(_rootsLoader.ErrorMessage).AsEnumerable());
                        break;
                }
                OnPropertyChanged(nameof(PermissionedRoots));
                OnPropertyChanged(nameof(RolloverSymbolIndex));
                OnPropertyChanged(nameof(Rollover));
                OnPropertyChanged(nameof(Summary));
            }
            finally
            {
                // Runs even if a notification handler throws, so a finished loader is never left
                // subscribed.
                UpdateRootsLoader(null);
            }
        }

        private void OnIsoRangePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsoSummary));
            OnPropertyChanged(nameof(Summary));
        }

        public override double? SelectedOptionVolatility
        {
            get { return _selectedOptionVolatility; }
            set
            {
                // Uses EpsilonCompare, so a new value that differs only within its tolerance
                // raises no notifications.
                if (!EpsilonCompare.Equals(value, _selectedOptionVolatility))
                {
                    _selectedOptionVolatility = value;
                    OnPropertyChanged(nameof(SelectedOptionVolatility));
                    OnPropertyChanged(nameof(Summary));
                }
            }
        }

        public override BasicIsoOption EndIsoOption
        {
            // Only symbols whose security type equals "is", ignoring case, expose an ISO option;
            // for all others this is null, and Summary and GetIsoOptions skip ISO.
            get { return "is".CaseInsensitiveEquals(ResolutionResult.TryGetSecurityType()) ? _isoOption : null; }
        }

        public BasicIsoOption IsoOption
        {
            get { return _isoOption; }
            set
            {
                // Ordinary equality on the option; choosing the same range instance again is a
                // no-op even if its From/To have changed, since those changes are reported through
                // OnIsoRangePropertyChanged.
                if (value == _isoOption)
                {
                    return;
                }
                _isoOption = value;
                OnPropertyChanged(nameof(IsoOption));
                OnPropertyChanged(nameof(IsoSummary));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public IEnumerable<BasicIsoOption> IsoOptions
        {
            get
            {
                yield return BasicIsoOption.All;
                yield return BasicIsoOption.Peak;
                yield return BasicIsoOption.OffPeak;
                yield return _isoRange;
                yield return BasicIsoOption._7X8;
                yield return BasicIsoOption._7X16;
                yield return BasicIsoOption._2X16;
                yield return BasicIsoOption._2X24;
                yield return BasicIsoOption._2X8;
                yield return BasicIsoOption._5X24;
                yield return BasicIsoOption._5X8;
            }
        }

        /// <summary>
        /// Joins the unit summary parts with ", " and falls back to "Options" when there are none.
        /// The ISO part appears only outside the History context. Implied or set volatility appears
        /// only for "FO" symbols in History.
        /// </summary>
        public override string Summary
        {
            get
            {
                List<string> summaryList = GetUnitSummaryList();

                if (EndIsoOption != null && SelectionContext != SymbolSelectionContext.History)
                {
                    summaryList.Add(EndIsoOption.Summary);
                }

                LeadLagOptions leadLag = LeadLag;
                if (leadLag != null)
                {
                    // Quarter gives "q", Week gives "w", every other type gives "d". Positive
                    // periods read as lag and negative ones as lead: Week with -3 gives "Lead 3w".
                    // Zero never reaches here because LeadLag is then null.
                    string suffix = leadLag.Type == Ellevo.Data.LeadLagType.Quarter ? "q" :
                                    leadLag.Type == Ellevo.Data.LeadLagType.Week ? "w" : "d";
                    string prefix = leadLag.Periods > 0 ? "Lag" : "Lead";
                    summaryList.Add($"{prefix} {Math.Abs(leadLag.Periods)}{suffix}");
                }

                RolloverOptions rolloverOptions = Rollover;
                if (rolloverOptions != null)
                {
                    // Days wins when set, so a by-days rollover of 5 shows "Roll 5d"; otherwise
                    // the symbol name is appended.
                    var rolloverString = rolloverOptions.Days != null ?
                        $"Roll {rolloverOptions.Days}d" :
                        "Roll as " + rolloverOptions.RolloverSymbol;
                    summaryList.Add(rolloverString);
                }

                if (ResolutionResult.TryGetSecurityType() == "FO" && SelectionContext == SymbolSelectionContext.History)
                {
                    var volatilityString = _selectedOptionVolatility != null ?
                        $"Vol {_selectedOptionVolatility}" : "Impl. Vol.";
                    summaryList.Add(volatilityString);
                }

                return summaryList.Count > 0 ? string.Join(", ", summaryList) : "Options";
            }
        }

        public string IsoSummary
        {
            get
            {
                // Adds the precision summary after the ISO summary only when that summary is not
                // empty.
                return string.IsNullOrEmpty(PrecisionComponent.Summary) ?
                    _isoOption.Summary :
                    _isoOption.Summary + ", " + PrecisionComponent.Summary;
            }
        }

        public int LeadLagDays
        {
            get { return _leadLagDays; }
            set
            {
                if (_leadLagDays == value)
                {
                    return;
                }
                _leadLagDays = value;

                OnPropertyChanged(nameof(LeadLagDays));
                OnPropertyChanged(nameof(Summary));
            }
        }

        /// <summary>
        /// Exposed as int for binding; the value is cast to the enum without a range check.
        /// </summary>
        public int LeadLagType
        {
            get { return (int)_leadLagType; }
            set
            {
                if (value == (int)_leadLagType)
                {
                    return;
                }
                _leadLagType = (LeadLagType)value;
                OnPropertyChanged(nameof(LeadLagType));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public override LeadLagOptions LeadLag
        {
            get
            {
                // Zero periods means no lead/lag at all, not a zero-length one.
                return _leadLagDays != 0 ? new LeadLagOptions(_leadLagType, _leadLagDays) : null;
            }
        }

        /// <summary>
        /// True when the resolved symbol contains '&lt;', one digit and '&gt;', for example
        /// "X&lt;1&gt;"; false when nothing is resolved.
        /// </summary>
        public bool IsRolloverOption => ResolutionResult == null ? false
            : Regex.IsMatch(ResolutionResult.Symbol, @".*\<\d\>");

        /// <summary>
        /// Exposed as int for binding. Switching to ByCommodity reads PermissionedRoots so that the
        /// roots begin loading right away.
        /// </summary>
        public int RolloverType
        {
            get { return (int)_rolloverType; }
            set
            {
                if (value == (int)_rolloverType)
                {
                    return;
                }
                _rolloverType = (RolloverTypes)value;
                if (_rolloverType == RolloverTypes.ByCommodity)
                {
                    // Load symbols on demand
                    var unused = PermissionedRoots;
                }
                OnPropertyChanged(nameof(RolloverType));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public int RolloverDays
        {
            get { return _rolloverDays; }
            set
            {
                if (value == _rolloverDays)
                {
                    return;
                }
                _rolloverDays = value;
                OnPropertyChanged(nameof(RolloverDays));
                OnPropertyChanged(nameof(Summary));
            }
        }

        /// <summary>
        /// The getter first resolves any pending symbol name by binary search, which assumes _roots
        /// is sorted by Symbol. It then clamps to the last index: with a stored index of 5 and 3
        /// roots it returns 2, and with an empty list it returns -1.
        /// </summary>
        public int RolloverSymbolIndex
        {
            get
            {
                if (_selectedRolloverSymbol != null && IsValidRootsList())
                {
                    var index = _roots.BinarySearch(s => s.Symbol.CompareTo(_selectedRolloverSymbol));
                    if (index >= 0)
                    {
                        _rolloverSymbolIndex = index;
                        _selectedRolloverSymbol = null;
                    }
                }
                return Math.Min(_rolloverSymbolIndex, _roots.Count - 1);
            }
            set
            {
                // -1, which a cleared selection reports, is ignored, and so is any change while
                // the list is empty or holds only a placeholder.
                if (value == _rolloverSymbolIndex || value == -1 || !IsValidRootsList())
                {
                    return;
                }
                // Out-of-range values are dropped silently, without notifications.
                if (_roots.IsValidIndex(value))
                {
                    _rolloverSymbolIndex = value;
                    OnPropertyChanged(nameof(RolloverSymbolIndex));
                    OnPropertyChanged(nameof(Summary));
                }
            }
        }

        /// <summary>
        /// By days, a day count of 0 means no rollover. By commodity, a valid index into a real
        /// list takes priority. Before the list loads, the pending name from saved data is used, so
        /// a restored rollover is not lost.
        /// </summary>
        public override RolloverOptions Rollover
        {
            get
            {
                switch (_rolloverType)
                {
                    case RolloverTypes.ByDays:
                        return RolloverDays != 0 ? new RolloverOptions(RolloverDays) : null;
                    case RolloverTypes.ByCommodity:
                        if (IsValidRootsList() && _roots.IsValidIndex(_rolloverSymbolIndex))
                        {
                            return new RolloverOptions(_roots[_rolloverSymbolIndex].Symbol);
                        }
                        else if (_selectedRolloverSymbol != null)
                        {
                            return new RolloverOptions(_selectedRolloverSymbol);
                        }
                        return null;
                    default:
                        return null;
                }
            }
        }

        public int? WeekStartDay
        {
            get { return _weekStartDay; }
            set
            {
                // Uses object.Equals, so two nulls or two equal values count as no change.
                if (Equals(value, _weekStartDay))
                {
                    return;
                }
                _weekStartDay = value;
                OnPropertyChanged(nameof(WeekStartDay));
            }
        }

        public SymbolSelectionContext SelectionContext { get; }

        /// <summary>
        /// A single entry that is a loading or error placeholder does not count as a real list, and
        /// neither does an empty list.
        /// </summary>
        private bool IsValidRootsList()
        {
            if (_roots.Count == 1)
            {
                var symbol = _roots[0];
                return !(symbol is LoadingPlaceholder || symbol is ErrorMessagePlaceholder);
            }
            return _roots.Count > 0;
        }

        /// <summary>
        /// Lets other code in the assembly re-raise both summaries when inputs outside this class,
        /// such as precision, change.
        /// </summary>
        internal void RefreshSummary()
        {
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(IsoSummary));
        }

        /// <summary>
        /// Stored as the rollover mode; None, the default, makes Rollover null.
        /// </summary>
        private enum RolloverTypes
        {
            None,
            ByDays,
            ByCommodity,
        }

        /// <summary>
        /// Sole list entry shown while roots load, so a bound list shows a message instead of an
        /// empty choice.
        /// </summary>
        private sealed class LoadingPlaceholder : MarketSymbol
        {
            public string Symbol => "Loading...";
            public string Description => string.Empty;
        }

        /// <summary>
        /// Sole list entry after a failed load; it carries the loader's message, or "Unknown
        /// error." when that is null.
        /// </summary>
        private sealed class ErrorMessagePlaceholder : MarketSymbol
        {
            public string Symbol => "Error";
            public string Description { get; }

            public ErrorMessagePlaceholder(string errorMessage)
            {
                Description = errorMessage ?? "Unknown error.";
            }
        }
    }
}
