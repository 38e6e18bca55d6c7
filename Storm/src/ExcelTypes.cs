/*
 * Holds the data types behind worksheet formulas and their live updates. Property attributes carry
 * display and naming metadata. Immutable formula objects for curve series and forward curves turn
 * their inputs into a SymbolData through a SymbolDataBuilder. LiveUserDefinedSymbolsList mirrors a
 * LiveList of user-defined formula leaves, raising a change event and per-symbol callbacks when
 * entries appear or their description changes. ManualTriggersSubscriptionManager indexes request
 * IDs under a major/minor/name path so one call can push a value to every request under a major, a
 * major and minor, or one exact path.
 */
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Runtime.InteropServices;
using QuadeRex.Functional;
using System.Runtime.CompilerServices;
using System.Linq;
using Ellevo.Data;
using Storm.Layout;
using Ellevo.Data.TorriRix;
using Ellevo.Connectivity.IpcClient;

namespace Storm {
    /// <summary>
    /// Carries a single CellFormat value for the property or field it marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CellFormatAttribute : Attribute {
        public CellFormat Format { get; }
        public CellFormatAttribute(CellFormat format) { Format = format; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class DontDisplayAttribute : Attribute {
        public DontDisplayAttribute() { }
    }

    /// <summary>
    /// Stores the given names as a ReadOnlyArray; zero arguments give an empty array.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal sealed class AliasAttribute : Attribute {
        public ReadOnlyArray<string> Aliases { get; }
        public AliasAttribute(params string[] aliases) { Aliases = aliases.ToReadOnlyArray(); }
    }

    /// <summary>
    /// Unlike the aliases, a null name is rejected at construction with ArgumentNullException.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal sealed class DescriptionAttribute : Attribute {
        public string Name { get; }
        public DescriptionAttribute(string name) {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal sealed class DefaultFieldAttribute : Attribute {
        public DefaultFieldAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal sealed class OptionAnalyticsFieldAttribute : Attribute {
        public OptionAnalyticsFieldAttribute() { }
    }

    /// <summary>
    /// Immutable bar position made of a date, an optional index and a missing-bar policy, with
    /// value equality over all three.
    /// </summary>
    public sealed class BarDate {
        public readonly DateInput Date;
        public readonly int? Index;
        public readonly MissingBarOptions MissingDaysOptions;

        public BarDate(DateInput date, int? index, MissingBarOptions options = MissingBarOptions.RoundAllowed) {
            Date = date;
            MissingDaysOptions = options;
            Index = index;
        }

        /// <summary>
        /// A non-BarDate argument becomes null through the cast, so the typed overload returns
        /// false for it.
        /// </summary>
        public override bool Equals(object obj) {
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            return Equals(obj as BarDate);
        }

        /// <summary>
        /// Compares only Index and MissingDaysOptions, so two bars at different dates but with the
        /// same index and policy count as equal here.
        /// </summary>
        public bool EqualsWithoutDate(BarDate other) {
            return ReferenceEquals(this, other) || (other != null && EqualsInternalWithoutDate(other));
        }

        private bool EqualsInternalWithoutDate(BarDate other) {
            return
                Index == other.Index &&
                MissingDaysOptions == other.MissingDaysOptions
                ;
        }

        public bool Equals(BarDate other) {
            return ReferenceEquals(this, other) || (other != null && EqualsInternal(other));
        }

        private bool EqualsInternal(BarDate other) {
            return
                Date.Equals(other.Date) &&
                EqualsInternalWithoutDate(other)
                ;
        }

        /// <summary>
        /// A null Index contributes 0, matching Equals, where two null indexes are equal.
        /// </summary>
        public override int GetHashCode() {
            int date = Date.GetHashCode();
            return HashCodeUtils.Combine(
                date,
                Index?.GetHashCode() ?? 0,
                MissingDaysOptions.GetHashCode());
        }
    }

    public partial class CurveSeriesFormula : IEquatable<CurveSeriesFormula> {
        public CurveSeriesFormula(
            string symbol,
            string fieldName,
            VeldeliaSymbolFrequency frequency,
            ICurveDate curveDate,
            CurveVersionLabel curveVersion,
            ForwardCurveValueType valueType,
            RescaleParamBase rescaleParam,
            Conversions conversions)
        {
            Symbol = symbol;
            FieldName = fieldName;
            Frequency = frequency;
            CurveDate = curveDate;
            CurveVersion = curveVersion;
            ValueType = valueType;
            RescaleParam = rescaleParam;
            Conversions = conversions;
        }

        public string Symbol { get; }

        public string FieldName { get; }

        public ICurveDate CurveDate { get; }

        public CurveVersionLabel CurveVersion { get; }

        public ForwardCurveValueType ValueType { get; }

        public VeldeliaSymbolFrequency Frequency { get; }

        public RescaleParamBase RescaleParam { get; }

        public Conversions Conversions { get; }

        /// <summary>
        /// Chooses which rescale setting reaches the symbol data from the runtime type of
        /// RescaleParam; a null or any other subtype falls to the default case and sets neither
        /// aggregation nor interpolation.
        /// </summary>
        public SymbolData SymbolData {
            get {
                switch (RescaleParam) {
                    case RescaleAggregationParam aggregationRescaleParam: {
                        return MakeSymbolData(this, aggregation: aggregationRescaleParam.AggregationType);
                    }
                    case RescaleInterpolationParam interpolationRescaleParam: {
                        return MakeSymbolData(this, interpolation: interpolationRescaleParam.Interpolation);
                    }
                    default: {
                        return MakeSymbolData(this);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the SymbolData sent for a curve series; callers pass at most one of aggregation
        /// or interpolation, and dateTo only when a date range is wanted.
        /// </summary>
        public static SymbolData MakeSymbolData(
            CurveSeriesFormula formula,
            RescaleAggregationType? aggregation = null,
            RescaleInterpolation? interpolation = null,
            ICurveDate dateTo = null)
        {
            // ForDate is set only when the curve date text parses as a DateTime; empty or
            // unparseable text, such as a relative period, leaves it null.
            DateTime? forDate = null;
            if (!string.IsNullOrEmpty(formula.CurveDate.DateString) && DateTime.TryParse(formula.CurveDate.DateString, out DateTime forDateInput)) {
                forDate = forDateInput;
            }

            // A cell-reference curve date is sent as its address rather than its date string.
            var symbolData = new SymbolDataBuilder {
                Symbol = formula.Symbol,
                Field = formula.FieldName,
                CurveDate = formula.CurveDate is CellReferenceDate anchorRef ? anchorRef.Address : formula.CurveDate.DateString,
                ForDate = forDate,
                CurveVersion = formula.CurveVersion,
                Frequency = formula.Frequency,
                Conversions = formula.Conversions,
                ValueType = formula.ValueType,
                RescaleAggregation = aggregation,
                RescaleInterpolation = interpolation,
            };

            // CurveDateTo is added only when both ends are the same kind: two exact dates, or two
            // DateBack values with the same DatePeriod. For example, an ExactDate start with a
            // DateBack end sends no end date, and a null dateTo never matches.
            if ((formula.CurveDate is ExactDate && dateTo is ExactDate) ||
                (formula.CurveDate is DateBack db1 && dateTo is DateBack db2 && db1.DatePeriod == db2.DatePeriod)) {
                symbolData.CurveDateTo = dateTo.DateString;
            }

            return new SymbolData(symbolData);
        }

        public override bool Equals(object obj) {
            return obj is CurveSeriesFormula other && Equals(other);
        }

        public bool Equals(CurveSeriesFormula other) {
            return EqualsWithoutCurveDate(other) && CurveDate.Equals(other.CurveDate);
        }

        public override int GetHashCode() {
            // Frequency and RescaleParam do not feed the hash.
            return HashCodeUtils.Combine(Symbol.GetHashCode(), FieldName.GetHashCodeSafe(), CurveDate.GetHashCode(), CurveVersion.GetHashCode(), Conversions!.GetHashCode(), ValueType.GetHashCode());
        }

        /// <summary>
        /// EqualityComparer.Default handles nulls before calling Equals: two nulls are equal, and
        /// one null is unequal to any instance.
        /// </summary>
        public static bool operator ==(CurveSeriesFormula left, CurveSeriesFormula right) => EqualityComparer<CurveSeriesFormula>.Default.Equals(left, right);
        public static bool operator !=(CurveSeriesFormula left, CurveSeriesFormula right) => !(left == right);
    }

    public partial class CurveSeriesHeaderFormula : IEquatable<CurveSeriesHeaderFormula> {
        public CurveSeriesHeaderFormula(
            string symbol,
            ICurveDate curveDate,
            string appliedCurveDate,
            CurveVersionLabel curveVersion,
            int ordinal,
            string field,
            CurveSeriesHeaderOutputParts outputParts,
            ForwardCurveValueType valueType,
            VeldeliaSymbolFrequency frequency,
            RescaleParamBase rescaleParam,
            Conversions conversions,
            TimeZoneDisplay timeZone,
            DateTime lastUpdateTime)
        {
            // Symbol and curve date must be present and the ordinal must not be negative; the
            // other arguments are stored as given.
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
            ExceptionHelpers.ThrowIfNull(curveDate, nameof(curveDate));
            ExceptionHelpers.ThrowIfNegative(ordinal, nameof(ordinal));
            Symbol = symbol;
            CurveDate = curveDate;
            AppliedCurveDate = appliedCurveDate;
            CurveVersion = curveVersion;
            Ordinal = ordinal;
            Field = field;
            OutputParts = outputParts;
            ValueType = valueType;
            Frequency = frequency;
            RescaleParam = rescaleParam;
            Conversions = conversions;
            TimeZone = timeZone;
            LastUpdateTime = lastUpdateTime;
        }

        public string Symbol { get; }

        public ICurveDate CurveDate { get; }

        public CurveVersionLabel CurveVersion { get; }

        public string AppliedCurveDate { get; }

        public int Ordinal { get; }

        public string Field { get; }

        public CurveSeriesHeaderOutputParts OutputParts { get; }

        public ForwardCurveValueType ValueType { get; }

        public VeldeliaSymbolFrequency Frequency { get; }

        public RescaleParamBase RescaleParam { get; }

        public Conversions Conversions { get; }

        public TimeZoneDisplay TimeZone { get; }

        public DateTime LastUpdateTime { get; }

        /// <summary>
        /// Keeps only the fields a CurveSeriesFormula has; AppliedCurveDate, Ordinal, OutputParts,
        /// TimeZone and LastUpdateTime are dropped.
        /// </summary>
        public CurveSeriesFormula ToCurveSeriesFormula() {
            return new CurveSeriesFormula(
                symbol: Symbol,
                fieldName: Field,
                frequency: Frequency,
                curveDate: CurveDate,
                curveVersion: CurveVersion,
                valueType: ValueType,
                rescaleParam: RescaleParam,
                conversions: Conversions
            );
        }
    }

    public partial class ForwardCurveFormula : IEquatable<ForwardCurveFormula> {
        public ForwardCurveFormula(
            string symbol,
            string field,
            ICurveDate curveDate,
            CurveVersionLabel curveVersion,
            Conversions conversions,
            ForwardCurveValueType valueType,
            TradingSession session,
            bool isStatic,
            EmptyTenorsFilter? includeEmptyTenors)
        {
            Symbol = symbol;
            Field = field;
            CurveDate = curveDate;
            CurveVersion = curveVersion;
            Conversions = conversions;
            ValueType = valueType;
            Session = session;
            IsStatic = isStatic;
            IncludeEmptyTenors = includeEmptyTenors;
        }

        public string Symbol { get; }

        public string Field { get; }

        public ICurveDate CurveDate { get; }

        public CurveVersionLabel CurveVersion { get; }

        public Conversions Conversions { get; }

        public ForwardCurveValueType ValueType { get; }

        public TradingSession Session { get; }

        public bool IsStatic { get; }
        public EmptyTenorsFilter? IncludeEmptyTenors { get; }
        /// <summary>
        /// Rebuilt on every read, with no end date.
        /// </summary>
        public SymbolData SymbolData => MakeSymbolData(this);

        /// <summary>
        /// Returns true with null for blank input, true with Hide for "0" and true with Show for
        /// "1". Any other integer, such as "2", returns false with Hide, and non-numeric text such
        /// as "yes" returns false with null.
        /// </summary>
        public static bool TryParseEmptyTenorsFilter(string rawValue, out EmptyTenorsFilter? result) {
            if (string.IsNullOrWhiteSpace(rawValue)) {
                result = null;
                return true;
            }

            if (int.TryParse(rawValue, out int intValue)) {
                var (tryResult, foundResult) = intValue switch {
                    0 => (true, EmptyTenorsFilter.Hide),
                    1 => (true, EmptyTenorsFilter.Show),
                    _ => (false, EmptyTenorsFilter.Hide)
                };
                result = foundResult;
                return tryResult;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Same construction as the curve-series version without rescale settings, adding the
        /// trading session and carrying IncludeEmptyTenors onto the result.
        /// </summary>
        public static SymbolData MakeSymbolData(ForwardCurveFormula formula, ICurveDate dateTo = null) {
            DateTime? forDate = null;
            if (!string.IsNullOrEmpty(formula.CurveDate.DateString) && DateTime.TryParse(formula.CurveDate.DateString, out DateTime forDateInput)) {
                forDate = forDateInput;
            }

            var symbolData = new SymbolDataBuilder {
                Symbol = formula.Symbol,
                Field = formula.Field,
                CurveDate = formula.CurveDate is CellReferenceDate anchorRef ? anchorRef.Address : formula.CurveDate.DateString,
                CurveVersion = formula.CurveVersion,
                ForDate = forDate,
                Conversions = formula.Conversions,
                ValueType = formula.ValueType,
                TradingSession = formula.Session,
            };

            // The same pairing rule as for curve series decides whether an end date is sent.
            if ((formula.CurveDate is ExactDate && dateTo is ExactDate) ||
                (formula.CurveDate is DateBack db1 && dateTo is DateBack db2 && db1.DatePeriod == db2.DatePeriod)) {
                symbolData.CurveDateTo = dateTo.DateString;
            }

            // IncludeEmptyTenors is set through an initializer after SymbolData is constructed
            // from the builder.
            return new SymbolData(symbolData) {
                IncludeEmptyTenors = formula.IncludeEmptyTenors,
            };
        }

        public override int GetHashCode() {
            // A null IncludeEmptyTenors contributes 0, so null and a set value hash differently.
            return HashCodeUtils.Combine(Symbol.GetHashCode(), Field.GetHashCode(), CurveDate.GetHashCode(), CurveVersion!.GetHashCode(), Conversions!.GetHashCode(), ValueType.GetHashCode(), Session.GetHashCode(), IsStatic.GetHashCode(), IncludeEmptyTenors?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj) {
            return Equals(obj as ForwardCurveFormula);
        }

        public bool Equals(ForwardCurveFormula other) {
            // Comparing the curve dates through EqualityComparer lets a null CurveDate on either
            // side be compared without a call on null.
            return EqualsWithoutCurveDate(other) && EqualityComparer<ICurveDate>.Default.Equals(CurveDate, other.CurveDate);
        }

        public static bool operator ==(ForwardCurveFormula left, ForwardCurveFormula right) => EqualityComparer<ForwardCurveFormula>.Default.Equals(left, right);
        public static bool operator !=(ForwardCurveFormula left, ForwardCurveFormula right) => !(left == right);
    }

    /// <summary>
    /// Wraps a LiveList of user-defined formula tree leaves and exposes them as
    /// UserDefinedFormulaLeaf values, keyed by symbol plus visibility, forwarding the list's
    /// synchronization status and error message.
    /// </summary>
    internal class LiveUserDefinedSymbolsList : INotifyPropertyChanged, WithSynchronizationStatus {
        /// <summary>
        /// Replaced wholesale on each initialization; the key is the symbol text followed by the
        /// visibility name.
        /// </summary>
        private Dictionary<string, UserDefinedFormulaLeaf> _leafs;
        /// <summary>
        /// One callback per symbol, fired when that symbol's leaf is new or its description
        /// changes.
        /// </summary>
        private Dictionary<string, Action> _subscriptions = new Dictionary<string, Action>();
        private readonly LiveList<UserDefinedFormulaSymbolTreeLeaf> _list;

        public LiveUserDefinedSymbolsList(LiveList<UserDefinedFormulaSymbolTreeLeaf> list) {
            _list = list;
            _leafs = new Dictionary<string, UserDefinedFormulaLeaf>();
            // If the list is already initialized, the leaves are built now, because no change
            // event may follow to trigger it.
            if (_list.Status == SynchronizationStatus.Initialized) {
                InitLeafs();
            }
            _list.PropertyChanged += OnListChanged;
        }

        public IEnumerable<UserDefinedFormulaLeaf> Symbols => _leafs.Values;

        private void OnListChanged(object sender, PropertyChangedEventArgs e) {
            // Changes while the list is not yet initialized are ignored and raise nothing.
            if (_list.Status == SynchronizationStatus.NotInitialized) {
                return;
            }

            if (_list.Status == SynchronizationStatus.Initialized) {
                InitLeafs();
            }
            // A null property name tells listeners that every property may have changed; this is
            // raised for every status except NotInitialized, so error states also reach listeners.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        /// <summary>
        /// First compares the list against the previous snapshot to fire callbacks, then replaces
        /// the snapshot. The order matters: rebuilding first would hide every change from the
        /// comparison.
        /// </summary>
        private void InitLeafs() {
            // Selects items whose symbol-plus-visibility key is absent from the snapshot or whose
            // description differs from the stored one.
            _list.Items
            .Where(x =>
            {
                return
                !_leafs.ContainsKey(x.Symbol + x.Visibility.ToString())
                ||
                (_leafs.ContainsKey(x.Symbol + x.Visibility.ToString()) && _leafs[x.Symbol + x.Visibility.ToString()].Description != x.Description)
                ;
            })
            .Select(x => new UserDefinedFormulaLeaf(x))
            .Iter(x =>
            {
                // Callbacks are looked up by the leaf's plain symbol, so a symbol present under
                // two visibilities shares one callback.
                if (_subscriptions.ContainsKey(x.Symbol)) {
                    _subscriptions[x.Symbol].Invoke(); ;
                }
            });
            // ToDictionary throws if two items share the same symbol and visibility.
            _leafs = _list.Items.Select(x => new UserDefinedFormulaLeaf(x)).ToDictionary(x => x.Symbol + x.Visibility.ToString());
        }

        /// <summary>
        /// The first callback registered for a symbol wins; later calls are ignored until
        /// Unsubscribe removes it.
        /// </summary>
        public void Subscribe(string symbol, Action a) {
            if (!_subscriptions.ContainsKey(symbol)) {
                _subscriptions[symbol] = a;
            }
        }

        public void Unsubscribe(string symbol) {
            _subscriptions.Remove(symbol);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SynchronizationStatus Status => _list.Status;

        public string ErrorMessage => _list.ErrorMessage;

    }

    /// <summary>
    /// Routes values to request IDs grouped under a major number, a minor number and a name,
    /// keeping a reverse map so each request can be removed without a search.
    /// </summary>
    internal class ManualTriggersSubscriptionManager {
        // major -> minor -> name -> topicIds
        private readonly Dictionary<int, Dictionary<int, Dictionary<string, HashSet<RequestID>>>> _majorEntries = new Dictionary<int, Dictionary<int, Dictionary<string, HashSet<RequestID>>>>();

        /// <summary>
        /// Reverse index from each request ID to its path, used by Unsubscribe to find and prune
        /// its entry.
        /// </summary>
        private readonly Dictionary<RequestID, (int major, int minor, string name)> _dispose = new Dictionary<RequestID, (int major, int minor, string name)>();


        public event SingleValueMultipleRequestsUpdateHandler NewUpdates;

        /// <summary>
        /// Creates any missing level of the nested index before adding the request. For example,
        /// subscribing (5, 1, "a") into an empty manager builds the major 5 map, the minor 1 map
        /// and the "a" set in one step.
        /// </summary>
        public UpdateValue Subscribe(RequestID topicId, int major, int minor, string name) {
            if (_majorEntries.TryGetValue(major, out var minorEntries)) {
                if (minorEntries.TryGetValue(minor, out var nameEntries)) {
                    if (!nameEntries.TryGetValue(name, out var topicIds))
                        nameEntries[name] = topicIds = new HashSet<RequestID>();
                    topicIds.Add(topicId);
                }
                else {
                    nameEntries = new Dictionary<string, HashSet<RequestID>> { [name] = new HashSet<RequestID> { topicId } };
                    minorEntries.Add(minor, nameEntries);
                }
            }
            else {
                Dictionary<string, HashSet<RequestID>> nameEntries = new Dictionary<string, HashSet<RequestID>> { [name] = new HashSet<RequestID> { topicId } };
                minorEntries = new Dictionary<int, Dictionary<string, HashSet<RequestID>>>{{minor, nameEntries}};
                _majorEntries.Add(major, minorEntries);
            }
            // Recording the path here is what makes Unsubscribe able to find the request later.
            _dispose[topicId] = (major, minor, name);

            // Each new subscription starts with a boxed 0 as its value.
            return new UpdateValue((object)0);
        }

        /// <summary>
        /// Each condition runs only if the previous one succeeded, and the reverse entry is removed
        /// before the nested lookups, so false means the request was unknown or its path was
        /// missing.
        /// </summary>
        public bool Unsubscribe(in RequestID reqId) {
            if (_dispose.TryGetValue(reqId, out (int major, int minor, string name) subscription) &&
                _dispose.Remove(reqId) &&
                _majorEntries.TryGetValue(subscription.major, out var minorEntries) &&
                minorEntries.TryGetValue(subscription.minor, out var namesList) &&
                namesList.TryGetValue(subscription.name, out var topicIds) &&
                topicIds.Remove(reqId)) {
                    // Empty levels are pruned from the bottom up. For example, removing the only
                    // request under (5, 1, "a") removes the "a" set, then minor 1, then major 5.
                    if (topicIds.Count == 0)
                        namesList.Remove(subscription.name);
                    // This check runs even when the name set still holds requests; it only acts
                    // once the minor level is empty.
                    if (namesList.Count == 0) {
                        minorEntries.Remove(subscription.minor);
                        if (minorEntries.Count == 0) {
                            this._majorEntries.Remove(subscription.major);
                        }                                            
                    }
 
                    return true;
                }
            return false;
        }
        
        /// <summary>
        /// Sends the value to every request under the major, across all its minors and names, in
        /// one event.
        /// </summary>
        public void Notify(int major, in UpdateValue value) {
            if (_majorEntries.TryGetValue(major, out var entry)) {
                // The sequence is lazy over the live sets, so it reflects the index at the moment
                // a handler enumerates it.
                var requests = entry.Values.SelectMany(n => n.Values.SelectMany(t => t));
                NewUpdates?.Invoke(requests, value);
            }
        }

        /// <summary>
        /// Narrows delivery to every name under one major and minor; nothing is raised when either
        /// key is absent.
        /// </summary>
        public void Notify(int major, int minor, in UpdateValue value) {
            if (_majorEntries.TryGetValue(major, out var minorEntries) && minorEntries.TryGetValue(minor, out var namesList)) {
                var requests = namesList.Values.SelectMany(t => t);
                NewUpdates?.Invoke(requests, value);
            }
        }

        /// <summary>
        /// The exact-path overload passes the live HashSet itself to handlers.
        /// </summary>
        public void Notify(int major, int minor, string name, in UpdateValue value) {
            if (_majorEntries.TryGetValue(major, out var minorEntries) &&
                minorEntries.TryGetValue(minor, out var nameEntries) &&
                nameEntries.TryGetValue(name, out var requests)) {
                NewUpdates?.Invoke(requests, value);
            }
        }
    }

}
