/*
 * Keeps the state of a curve-series symbol selection and resolves its inputs asynchronously: the
 * symbol, its field set and the data frequency. Init either subscribes to the symbol and field-set
 * results or handles them at once if they are no longer synchronizing. Once the symbol is
 * resolved, a parseable native frequency is used directly; otherwise a frequency is requested from
 * the server for each curve date, and the results are gathered into CurveDateFrequencies. Status
 * combines the symbol resolution, the field set and an internal frequency status. Each handler
 * that changes state runs inside a StatusChangingToken so a Status change notification follows its
 * work.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using QuadeRex.Diagnostics;
using Ellevo.Data.TorriRix;

namespace Storm.Ui
{
    public class SelectedCurveSeriesSymbol : SelectedSymbolBase, ISelectedCurveSeriesSymbol
    {
        public const SymbolPrecision DefaultPrecision = SymbolPrecision.Millionths;
        private readonly ConnectionSet _connection;
        /// <summary>
        /// Starts as Synchronizing and is set stable only when the native frequency is known or all
        /// per-date frequency requests have finished; it is one of the three inputs to _status.
        /// </summary>
        private readonly SynchronizationStatusStub _frequencyStatus = new SynchronizationStatusStub(SynchronizationStatus.Synchronizing);
        private readonly CombinedSynchronizationStatus _status;
        /// <summary>
        /// Per-date frequency requests that have not yet been gathered; TryResolveDateFrequencies
        /// empties it once every entry has left Synchronizing.
        /// </summary>
        private readonly Dictionary<ICurveDate, SynchronizedResult<VeldeliaSymbolFrequency>> _dateFrequencyProviders = new Dictionary<ICurveDate, SynchronizedResult<VeldeliaSymbolFrequency>>();
        private readonly FieldSet _fieldSet;
        /// <summary>
        /// Captured in the constructor so provider completion callbacks are handled on this context
        /// through Post.
        /// </summary>
        private readonly SynchronizationContext _syncContext;
        /// <summary>
        /// From defaults to Latest.Instance, while To stays null unless the restoring constructor
        /// supplies it.
        /// </summary>
        private ICurveDate _curveDateFrom = Latest.Instance;
        private ICurveDate _curveDateTo;
        private FieldSpec _selectedField;
        private ForwardCurveValueType? _selectedValueType;
        private VeldeliaSymbolFrequency _nativeFrequency;
        private RescaleInterpolation? _interpolation;
        private RescaleAggregationType? _aggregation;
        /// <summary>
        /// Field name taken from saved SymbolData; it is cleared once a matching field is found.
        /// </summary>
        private string _restoreFieldName;
        private ImmutableDictionary<ICurveDate, VeldeliaSymbolFrequency> _dateFrequencies = ImmutableDictionary<ICurveDate, VeldeliaSymbolFrequency>.Empty;
        /// <summary>
        /// Set once the symbol has resolved; ApplyDateRangeChanges does nothing before that.
        /// </summary>
        private bool _nativeFrequencyResolved;
        private CurveVersionLabel _selectedVersion;

        public SelectedCurveSeriesSymbol(ConnectionSet connections, SymbolResolutionResult symbolResolution) : base(symbolResolution, connections.MarketConnection, DefaultPrecision)
        {
            _connection = connections;
            _syncContext = SynchronizationContext.Current;
            _fieldSet = FieldSetResolver.InitiateResolve(connections, symbolResolution.Symbol);
            _status = new CombinedSynchronizationStatus(symbolResolution, _fieldSet, _frequencyStatus);
            Init();
        }

        /// <summary>
        /// Restoring constructor: all saved values are assigned before Init, because Init may call
        /// OnFieldSetResolved at once and that method reads _restoreFieldName.
        /// </summary>
        public SelectedCurveSeriesSymbol(ConnectionSet connections, SymbolResolutionResult symbolResolution, SymbolData symbolData, ICurveDate dateFrom, ICurveDate dateTo)
            : base(symbolResolution, connections.MarketConnection, symbolData, DefaultPrecision)
        {
            _connection = connections;
            _syncContext = SynchronizationContext.Current;
            _fieldSet = FieldSetResolver.InitiateResolve(connections, symbolResolution.Symbol);
            _status = new CombinedSynchronizationStatus(symbolResolution, _fieldSet, _frequencyStatus);
            _curveDateFrom = dateFrom;
            _curveDateTo = dateTo;
            _selectedVersion = symbolData.CurveVersion;
            _restoreFieldName = symbolData.Field;
            _aggregation = symbolData.RescaleAggregation;
            _interpolation = symbolData.RescaleInterpolation;
            Init();
        }

        public MarketSymbol Symbol => ResolutionResult;

        public IReadOnlyList<FieldSpec> AvailableFields { get; private set; }

        public FieldSpec SelectedField
        {
            get { return _selectedField; }
            set
            {
                // SelectedFieldName is derived from SelectedField, so both notifications are
                // raised together.
                if (_selectedField != value)
                {
                    _selectedField = value;
                    OnPropertyChanged(nameof(SelectedField));
                    OnPropertyChanged(nameof(SelectedFieldName));
                }
            }
        }

        public string SelectedFieldName => SelectedField.Name;

        public ICurveDate CurveDateFrom
        {
            get { return _curveDateFrom; }
            set
            {
                // Compares by reference, so a new instance denoting the same date still counts as
                // a change and raises the notification.
                if (!ReferenceEquals(_curveDateFrom, value))
                {
                    _curveDateFrom = value;
                    OnPropertyChanged(nameof(CurveDateFrom));
                }
            }
        }

        public ICurveDate CurveDateTo
        {
            get { return _curveDateTo; }
            set
            {
                if (!ReferenceEquals(_curveDateTo, value))
                {
                    _curveDateTo = value;
                    OnPropertyChanged(nameof(CurveDateTo));
                }
            }
        }

        public ForwardCurveValueType? SelectedValueType
        {
            get { return _selectedValueType; }
            set
            {
                if (_selectedValueType != value)
                {
                    _selectedValueType = value;
                    OnPropertyChanged(nameof(SelectedValueType));
                }
            }
        }

        public SynchronizationStatus Status => _status.Status;

        public string ErrorMessage => _status.ErrorMessage;

        public VeldeliaSymbolFrequency NativeFrequency
        {
            get { return _nativeFrequency; }
            private set
            {
                if (_nativeFrequency != value)
                {
                    _nativeFrequency = value;
                    OnPropertyChanged(nameof(NativeFrequency));
                }
            }
        }

        public RescaleAggregationType? RescaleAggregation
        {
            get => _aggregation;
            set
            {
                if (_aggregation != value)
                {
                    _aggregation = value;
                    OnPropertyChanged(nameof(RescaleAggregation));
                }
            }
        }

        public RescaleInterpolation? RescaleInterpolation
        {
            get => _interpolation;
            set
            {
                if (_interpolation != value)
                {
                    _interpolation = value;
                    OnPropertyChanged(nameof(RescaleInterpolation));
                }
            }
        }

        /// <summary>
        /// An immutable snapshot that is replaced as a whole, so a reader never sees a partly
        /// filled map.
        /// </summary>
        public IReadOnlyDictionary<ICurveDate, VeldeliaSymbolFrequency> CurveDateFrequencies
        {
            get { return _dateFrequencies; }
        }

        /// <summary>
        /// Has no setter; only the restoring constructor assigns it.
        /// </summary>
        public CurveVersionLabel SelectedVersion
        {
            get
            {
                return _selectedVersion;
            }
        }

        /// <summary>
        /// Unsubscribes from the symbol, the field set and each pending provider, then disposes the
        /// providers still pending.
        /// </summary>
        public void Dispose()
        {
            ResolutionResult.PropertyChanged -= OnSymbolPropertyChanged;
            _fieldSet.PropertyChanged -= OnFieldSetPropertyChanged;
            foreach (var provider in _dateFrequencyProviders.Values)
                provider.PropertyChanged -= OnDateFrequencyProviderChanged;
            _dateFrequencyProviders.Values.DisposeAll();
            _dateFrequencyProviders.Clear();
        }

        /// <summary>
        /// Call after changing CurveDateFrom or CurveDateTo; frequencies are requested again only
        /// when the symbol has resolved without a native frequency, because only then do they
        /// depend on the date range.
        /// </summary>
        public void ApplyDateRangeChanges()
        {
            if (_nativeFrequencyResolved)
            {
                if (NativeFrequency == null)
                    ReevaluateDateFrequencies();
            }
        }

        private void Init()
        {
            // The symbol is handled before the field set; each is either subscribed to or handled
            // at once.
            if (ResolutionResult.Status == SynchronizationStatus.Synchronizing)
                ResolutionResult.PropertyChanged += OnSymbolPropertyChanged;
            else
                OnSymbolResolved();
            if (_fieldSet.Status == SynchronizationStatus.Synchronizing)
                _fieldSet.PropertyChanged += OnFieldSetPropertyChanged;
            else
                OnFieldSetResolved();
        }

        private void OnSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to a Status change that has left Synchronizing, and unsubscribes first
            // so the result is handled once.
            if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true) && ResolutionResult.Status != SynchronizationStatus.Synchronizing)
            {
                ResolutionResult.PropertyChanged -= OnSymbolPropertyChanged;
                OnSymbolResolved();
            }
        }

        /// <summary>
        /// Drops any pending requests, requests one frequency per curve date, and subscribes only
        /// to the requests still synchronizing. It then calls TryResolveDateFrequencies directly,
        /// which covers the case where every request has already finished. The token still raises
        /// the Status notification when the method returns early because a resolution has failed.
        /// </summary>
        private void ReevaluateDateFrequencies()
        {
            using (new StatusChangingToken(this))
            {
                if (ResolutionResult.Status == SynchronizationStatus.Failed || _fieldSet.Status == SynchronizationStatus.Failed)
                    return;
                _dateFrequencyProviders.Values.DisposeAll();
                _dateFrequencyProviders.Clear();
                var symbol = Symbol.ToSymbolEntity();
                _frequencyStatus.SetSynchronizing();
                // GetCurveDates(false) supplies the dates; each one is converted to the server's
                // parameter form before the request.
                foreach (var cd in this.GetCurveDates(false))
                {
                    var date = CurveDateUtils.ToServerParam(Symbol.Symbol, cd, TimeZoneDisplay.AsReceived);
                    var frequencyProvider = _connection.MarketConnection.AsFacet<NativeFrequencyFacet>().GetFrequency(symbol, date);
                    _dateFrequencyProviders.Add(cd, frequencyProvider);
                    if (frequencyProvider.Status == SynchronizationStatus.Synchronizing)
                        frequencyProvider.PropertyChanged += OnDateFrequencyProviderChanged;
                }
                TryResolveDateFrequencies();
            }
        }

        private void OnDateFrequencyProviderChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is SynchronizedResult<VeldeliaSymbolFrequency> provider && WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true) &&
                provider.Status != SynchronizationStatus.Synchronizing)
            {
                provider.PropertyChanged -= OnDateFrequencyProviderChanged;
                // The handler runs later on the captured context; the ContainsValue check drops
                // the callback when a newer ReevaluateDateFrequencies or an earlier resolve has
                // already removed this provider.
                _syncContext.Post(_ =>
                {
                    if (_dateFrequencyProviders.ContainsValue(provider))
                        TryResolveDateFrequencies();
                }, null);
            }   
        }

        private void TryResolveDateFrequencies()
        {
            // With three dates and two finished, this returns and the third provider's callback
            // completes the work. An empty dictionary passes the check, so an empty map is
            // published and the status is set stable.
            if (_dateFrequencyProviders.Values.Any(p => p.Status == SynchronizationStatus.Synchronizing))
                return;
            using (new StatusChangingToken(this))
            {
                // Each curve date is mapped to its provider's Result before the providers are
                // disposed.
                _dateFrequencies = _dateFrequencyProviders.ToImmutableDictionary(kvp => kvp.Key, kvp => kvp.Value.Result);
                _dateFrequencyProviders.DisposeAll();
                _dateFrequencyProviders.Clear();
                _frequencyStatus.SetStable();
                OnPropertyChanged(nameof(CurveDateFrequencies));
            }
        }

        private void OnSymbolResolved()
        {
            using (new StatusChangingToken(this))
            {
                var result = ResolutionResult;
                if (result.Status == SynchronizationStatus.Resolved)
                {
                    // NativeFrequency is set only when the result is a MarketSymbolInfo whose
                    // NativeFrequency text parses; in any other case the per-date path is taken.
                    if (result is MarketSymbolInfo symbolInfo && VeldeliaSymbolFrequency.TryParse(symbolInfo.NativeFrequency, out var nativeFreq))
                        NativeFrequency = nativeFreq;
                    _nativeFrequencyResolved = true;
                    if (NativeFrequency == null)
                        ReevaluateDateFrequencies();
                    else
                        _frequencyStatus.SetStable();
                }
            }
        }

        private void OnFieldSetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true) && _fieldSet.Status != SynchronizationStatus.Synchronizing)
            {
                _fieldSet.PropertyChanged -= OnFieldSetPropertyChanged;
                OnFieldSetResolved();
            }
        }

        private void OnFieldSetResolved()
        {
            using (new StatusChangingToken(this))
            {
                // Fields are chosen only from a resolved field set. AvailableFields is limited to
                // fields that support daily queries and are plottable.
                if (_fieldSet.Status != SynchronizationStatus.Resolved)
                    return;
                AvailableFields = _fieldSet.GetFieldsFor(FieldQueryTypeSupport.Daily).Where(fs => fs.IsPlottableFieldType())
                    .ToArray();
                FieldSpec? field = null;
                if (_restoreFieldName != null)
                {
                    field = AvailableFields.FirstOrNull(fs => fs.Name == _restoreFieldName);
                    if (field != null)
                        _restoreFieldName = null;
                }
                // The order of preference is the restored name, then the field that is primary for
                // TELETEXT, then the first available field. If the list is empty, SelectedField
                // keeps its current value.
                field = field ?? AvailableFields.FirstOrNull(fs => fs.IsPrimaryFor(FieldPrimaryStatus.TELETEXT)) ?? AvailableFields.FirstOrNull();
                if (field != null)
                    SelectedField = field.Value;
                OnPropertyChanged(nameof(AvailableFields));
            }
        }

        /// <summary>
        /// Adds the selected field name and value type to the base builder's data.
        /// </summary>
        public override SymbolData AsSymbolData(in QueryContext queryContext)
        {
            var builder = GetBuilder();
            builder.Field = SelectedFieldName;
            builder.ValueType = SelectedValueType;
            return new SymbolData(builder);
        }

        private static readonly TraceSource __trace = TraceSources.New("Curve Series");

        /// <summary>
        /// Raises the owner's Status property change when disposed, so a using block reports the
        /// change after its work, including on early returns. Nested tokens, as in OnSymbolResolved
        /// calling ReevaluateDateFrequencies and then TryResolveDateFrequencies, each raise the
        /// notification once.
        /// </summary>
        private sealed class StatusChangingToken : IDisposable
        {
            private readonly SelectedCurveSeriesSymbol _owner;

            public StatusChangingToken(SelectedCurveSeriesSymbol owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner.OnPropertyChanged(WithSynchronizationStatusHelpers.StatusPropertyArgs);
            }
        }
    }
}
