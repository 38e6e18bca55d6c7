/*
 * Wrapper types nested in MarketConnectionWrapper sit between callers and the real time series,
 * time lines, field sets, symbol tree nodes and search results, forwarding most members to the
 * wrapped object held in Real. The time series wrapper adds gating: when disposed or hibernating
 * it hands out empty iterators, and when hibernating it drops change notifications. It re-raises
 * real events with itself as the series, so subscribers work with the wrapper rather than the
 * underlying object. Branch wrappers build child wrappers lazily, passing themselves as parent,
 * and reset those cached collections when the real branch reports that its children changed.
 * Refreshable variants check at construction that the real node can refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Functional;

namespace Ellevo.Data
{
    #region Disposable Wrapper



    public partial class MarketConnectionWrapper
        : MarketConnection,
            WrappableMarketConnection
    {
        #region TimeSeries

        partial class TimeLineWrapper
            : Wrapper<TimeLine>,
                TimeLine
        {
            public Aggregation EffectiveAggregation => Real.EffectiveAggregation;

            public Iterator<DateTime> From(DateTime dt)
                => Real.From(dt);

            public Iterator<DateTime> GetIterator()
                => Real.GetIterator();

            public IEnumerator<DateTime> GetEnumerator()
                => Real.GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                => Real.GetEnumerator();

            /// <summary>
            /// Equality is decided by the other time line compared against Real, so a wrapper
            /// equals whatever its wrapped time line equals. A null argument returns false without
            /// touching Real.
            /// </summary>
            public bool Equals(TimeLine other)
            {
                if (other == null)
                {
                    return false;
                }

                return other.Equals(Real);
            }

            /// <summary>
            /// The hash comes from Real to stay consistent with Equals, which also compares against
            /// Real.
            /// </summary>
            public override int GetHashCode()
                => Real.GetHashCode();
            /// <summary>
            /// The as cast turns any non-TimeLine object into null, which the typed Equals answers
            /// with false.
            /// </summary>
            public override bool Equals(object obj)
                => Equals(obj as TimeLine);

            /// <summary>
            /// Unhooks from Real only the events that still have subscribers, then clears both
            /// stored delegates even when disposing is false, before the base class finishes
            /// disposal.
            /// </summary>
            protected override void OnDispose(bool disposing)
            {
                if (disposing)
                {
                    if (_changed != null)
                    {
                        Real.Changed -= OnRealTimeLineChanged;
                    }

                    if (_lastTimeChanged != null)
                    {
                        Real.LastTimeChanged -= OnRealLastTimeChanged;
                    }
                }

                _changed = null;
                _lastTimeChanged = null;

                base.OnDispose(disposing);
            }
        }

        /// <summary>
        /// Wraps a real time series. It exposes the series' time line through a TimeLineWrapper and
        /// filters data and change events by hibernation level and liveness.
        /// </summary>
        class TimeSeriesWrapperImpl
            : SyncStatusWrapper<TimeSeries>,
                TimeSeries,
                WithHibernationLevel,
                ITimeSeriesProxy
        {
            #region fields

            /// <summary>
            /// Created once in the constructor from Real.TimeLine and disposed with this wrapper.
            /// The TimeLine property returns this instance, not the real time line.
            /// </summary>
            TimeLineWrapper _timeLine;

            /// <summary>
            /// Any value other than None makes From and GetIterator return empty results and
            /// suppresses forwarded Changed events.
            /// </summary>
            private MarketConnectionHibernationLevel _hibernationLevel;

            #endregion

            #region ctor

            /// <summary>
            /// Variant chosen by Make when the real series supplies a field set id provider. The
            /// wrapper then also implements WithFieldSetId and reads Id from that provider.
            /// </summary>
            sealed class WithFieldSetIdImpl : TimeSeriesWrapperImpl, WithFieldSetId
            {
                readonly WithFieldSetId _idProvider;
                public WithFieldSetIdImpl(
                    TimeSeries real,
                    MarketConnectionHibernationLevel hibernationLevel,
                    WithFieldSetId fieldSetIdProvider)
                    : base(real, hibernationLevel)
                {
                    // A null provider is rejected here; Make never passes one, because its
                    // is-pattern fails on null.
                    _idProvider = fieldSetIdProvider ?? throw new ArgumentNullException(nameof(fieldSetIdProvider));
                }
                FieldSetId WithFieldSetId.Id => _idProvider.Id;
            }

            /// <summary>
            /// Private, so instances come only from Make, which picks the plain or the field-set-id
            /// variant.
            /// </summary>
            TimeSeriesWrapperImpl(
                TimeSeries real,
                MarketConnectionHibernationLevel hibernationLevel)
                : base(real, false)
            {
                _hibernationLevel = hibernationLevel;
                _timeLine = new TimeLineWrapper(Real.TimeLine);
            }

            /// <summary>
            /// Example: a real series whose TryGetWithFieldSetId returns a provider yields a
            /// WithFieldSetIdImpl; one that yields no provider gets a plain TimeSeriesWrapperImpl.
            /// Either way the wrapper starts at the given hibernation level.
            /// </summary>
            public static TimeSeriesWrapperImpl Make(
                TimeSeries real,
                MarketConnectionHibernationLevel hibernationLevel)
            {
                if (real.TryGetWithFieldSetId() is WithFieldSetId fieldSetIdProvider)
                {
                    return new WithFieldSetIdImpl(real, hibernationLevel, fieldSetIdProvider);
                }

                return new TimeSeriesWrapperImpl(real, hibernationLevel);
            }


            #endregion

            #region IWrapper private implementation

            public TimeLine TimeLine => _timeLine;

            /// <summary>
            /// Explicit implementation exposes the wrapped series only through the ITimeSeriesProxy
            /// interface.
            /// </summary>
            TimeSeries ITimeSeriesProxy.Real => Real;

            #endregion

            #region WithFields methods

            /// <summary>
            /// Casts Real to WithFields. A real series that does not implement it throws
            /// InvalidCastException here and in DefaultField.
            /// </summary>
            public IEnumerable<Field> AvailableFields => ((WithFields)Real).AvailableFields;

            public Field DefaultField => ((WithFields)Real).DefaultField;

            #endregion


            #region WithSynchronizationStatus methods

            /// <summary>
            /// After disposal the wrapper reports Error whatever the real series says, paired with
            /// the fixed message returned by ErrorMessage.
            /// </summary>
            public override SynchronizationStatus Status
            {
                get
                {
                    if (!IsAlive)
                    {
                        return SynchronizationStatus.Error;
                    }

                    return base.Status;
                }
            }

            public override string ErrorMessage
            {
                get
                {
                    if (!IsAlive)
                    {
                        return "Attempting to use TimeSeriesWrapper after it has been disposed";
                    }

                    return base.ErrorMessage;
                }
            }

            #endregion

            #region WithHibernationLevel methods

            public MarketConnectionHibernationLevel HibernationLevel
            {
                get => _hibernationLevel;

                // Setting the same level is ignored. A real change raises Changed once, with args
                // built from this series alone and no From/To range. Example: moving from None to
                // another level raises Changed, after which reads return empty; moving back to
                // None raises Changed again so subscribers can re-read the data.
                set
                {
                    if (_hibernationLevel == value)
                    {
                        return;
                    }

                    _hibernationLevel = value;
                    _changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                }
            }

            #endregion

            #region TimeSeries methods

            public bool IsInitialized => Real.IsInitialized;

            /// <summary>
            /// Returns the shared empty iterator when disposed or hibernating, so callers get no
            /// rows rather than an error. Otherwise it delegates to Real.
            /// </summary>
            public Iterator<FieldReader> From(DateTime dt)
            {
                if (!IsAlive || _hibernationLevel != MarketConnectionHibernationLevel.None)
                {
                    return EmptyIterator<FieldReader>.Instance;
                }

                return Real.From(dt);
            }

            /// <summary>
            /// Wrapper.AddHandler and Wrapper.RemoveHandler receive the handler, the current
            /// delegate and an action that hooks or unhooks Real, and their result is stored back.
            /// Changed and FieldsChanged follow the same pattern.
            /// </summary>
            public event EventHandler<TimeSeriesChangedEventArgs> Initialized
            {
                add
                {
                    _initialized = Wrapper.AddHandler
                    (
                        value,
                        _initialized,
                        () => Real.Initialized += OnRealTimeSeriesInitialized
                    );
                }

                remove
                {
                    _initialized = Wrapper.RemoveHandler
                    (
                        value,
                        _initialized,
                        () => Real.Initialized -= OnRealTimeSeriesInitialized
                    );
                }
            }

            /// <summary>
            /// Forwards only events whose TimeSeries is this wrapper's Real, rebuilding the args
            /// with this wrapper as the series while keeping From and To. Unlike Changed, it is not
            /// suppressed by hibernation.
            /// </summary>
            void OnRealTimeSeriesInitialized(object sender, TimeSeriesChangedEventArgs e)
            {
                var callback = _initialized;
                if (callback != null && ReferenceEquals(e.TimeSeries, Real))
                {
                    var args = new TimeSeriesChangedEventArgs(this, e.From, e.To);
                    callback(this, args);
                }
            }

            public event EventHandler<TimeSeriesChangedEventArgs> Changed
            {
                add
                {
                    _changed = Wrapper.AddHandler
                    (
                        value,
                        _changed,
                        () => Real.Changed += OnRealTimeSeriesChanged
                    );
                }

                remove
                {
                    _changed = Wrapper.RemoveHandler
                    (
                        value,
                        _changed,
                        () => Real.Changed -= OnRealTimeSeriesChanged
                    );
                }
            }

            /// <summary>
            /// Dropped entirely while hibernating. The HibernationLevel setter raises Changed
            /// itself whenever the level changes, so subscribers still learn when data becomes
            /// readable again.
            /// </summary>
            void OnRealTimeSeriesChanged(object sender, TimeSeriesChangedEventArgs e)
            {
                if (_hibernationLevel != MarketConnectionHibernationLevel.None)
                {
                    return;
                }

                var callback = _changed;
                // Events that name a series other than Real are ignored. Forwarded args carry this
                // wrapper plus the original From and To range.
                if (callback != null && ReferenceEquals(e.TimeSeries, Real))
                {
                    var args = new TimeSeriesChangedEventArgs(this, e.From, e.To);
                    callback(this, args);
                }
            }

            public event EventHandler<FieldsChangedEventArgs> FieldsChanged
            {
                add
                {
                    _fieldsChanged = Wrapper.AddHandler
                    (
                        value,
                        _fieldsChanged,
                        () => Real.FieldsChanged += OnRealFieldsChanged
                    );
                }
                remove
                {
                    _fieldsChanged = Wrapper.RemoveHandler
                    (
                        value,
                        _fieldsChanged,
                        () => Real.FieldsChanged -= OnRealFieldsChanged
                    );
                }
            }

            /// <summary>
            /// Forwards field changes for Real only, with fresh args naming this wrapper. No
            /// hibernation check applies here.
            /// </summary>
            void OnRealFieldsChanged(object sender, FieldsChangedEventArgs e)
            {
                var callback = _fieldsChanged;
                if (callback != null && ReferenceEquals(e.TimeSeries, Real))
                {
                    var args = new FieldsChangedEventArgs(this);
                    callback(this, args);
                }
            }

            public Iterator<FieldReader> GetIterator()
            {
                if (!IsAlive || _hibernationLevel != MarketConnectionHibernationLevel.None)
                {
                    return EmptyIterator<FieldReader>.Instance;
                }

                return Real.GetIterator();
            }

            /// <summary>
            /// Returns the shared empty enumerator while hibernating, otherwise Real's enumerator.
            /// </summary>
            public IEnumerator<FieldReader> GetEnumerator()
            {
                if (_hibernationLevel != MarketConnectionHibernationLevel.None)
                {
                    return EmptyEnumerator<FieldReader>.Instance;
                }

                return Real.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                => GetEnumerator();

            /// <summary>
            /// Disposes the time line wrapper, unhooks Changed and FieldsChanged from Real if they
            /// have subscribers, and clears those delegates before base disposal.
            /// </summary>
            protected override void OnDispose(bool disposing)
            {
                if (disposing)
                {
                    _timeLine.Dispose();

                    if (_changed != null)
                    {
                        Real.Changed -= OnRealTimeSeriesChanged;
                    }
                    if (_fieldsChanged != null)
                    {
                        Real.FieldsChanged -= OnRealFieldsChanged;
                    }
                }

                _changed = null;
                _fieldsChanged = null;

                base.OnDispose(disposing);
            }

            #endregion

            #region Observer pattern implementation
            /// <summary>
            /// These event fields hold the wrapper's own subscribers. The public event accessors
            /// update them, and the handlers on Real invoke them; _changed is also raised by the
            /// HibernationLevel setter.
            /// </summary>
            event EventHandler<TimeSeriesChangedEventArgs> _changed;
            event EventHandler<FieldsChangedEventArgs> _fieldsChanged;
            event EventHandler<TimeSeriesChangedEventArgs> _initialized;

            #endregion
        }

        #endregion

        #region FieldSet

        /// <summary>
        /// Forwards every member to the real field set. FieldsLoaded handlers are attached to Real
        /// directly rather than re-raised by the wrapper.
        /// </summary>
        class FieldSetWrapper
            : NotifyPropertyChangedWrapper<FieldSet>,
                FieldSet
        {
            public FieldSetWrapper(FieldSet real) : base(real) { }

            public FieldSetId Id => Real.Id;

            public ReadOnlyArray<FieldSpec> Fields => Real.Fields;

            public SynchronizationStatus Status => Real.Status;

            public string ErrorMessage => Real.ErrorMessage;

            public event FieldsLoadedEventHandler FieldsLoaded
            {
                add { Real.FieldsLoaded += value; }
                remove { Real.FieldsLoaded -= value; }
            }
        }

        #endregion

        #region SymbolTree

        /// <summary>
        /// Base leaf wrapper that forwards the SymbolTreeLeaf members to Real. The type parameter
        /// lets subclasses read richer leaf interfaces through Real without casts.
        /// </summary>
        class SymbolTreeLeafWrapperBase<T>
            : NotifyPropertyChangedWrapper<T>,
                SymbolTreeLeaf
            where T : class, SymbolTreeLeaf
        {
            public SymbolTreeLeafWrapperBase(T real) : base(real) { }

            public string Symbol => Real.Symbol;

            public string Description => Real.Description;

            public bool IsUserPermissioned => Real.IsUserPermissioned;

            public bool IsEditable => Real.IsEditable;

            public bool TableSupported => Real.TableSupported;

            public bool CurveBuilderViable => Real.CurveBuilderViable;

            public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => Real.NodeAttributes;

            public Suid? ParentId => Real.ParentId;

            /// <summary>
            /// The base handler runs first. That way an all-properties notification, including one
            /// with a null property name, reaches subscribers before
            /// DisconnectPropertyChanged(true) is called.
            /// </summary>
            protected override void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                base.OnRealPropertyChanged(sender, e);

                if (e.IsAllPropertiesArgs(allowNullPropertyName: true))
                {
                    DisconnectPropertyChanged(true);
                }
            }
        }

        /// <summary>
        /// Adds the MarketSymbolLeaf members on top of the leaf base, each read straight from Real.
        /// </summary>
        class MarketSymbolLeafWrapperBase<T>
            : SymbolTreeLeafWrapperBase<T>,
                MarketSymbolLeaf,
                ISymbolTreeLeafWrapper
            where T : class, MarketSymbolLeaf
        {
            public MarketSymbolLeafWrapperBase(T real) : base(real) { }
            /// <summary>
            /// Explicit IWrapper implementation that exposes the wrapped leaf as a plain
            /// SymbolTreeLeaf.
            /// </summary>
            SymbolTreeLeaf IWrapper<SymbolTreeLeaf>.Real => Real;

            public string ExchangeCode => Real.ExchangeCode;
            public DateTime? ExpirationDate => Real.ExpirationDate;
            public DateTime? DisplayDate => Real.DisplayDate;
            public string OptionRoot => Real.OptionRoot;
            public string Underlier => Real.Underlier;
            public string SecurityType => Real.SecurityType;
            public double? StrikePrice => Real.StrikePrice;
            public string ExchangeCurrency => Real.ExchangeCurrency;
            public string LotUnit => Real.LotUnit;
            public double? ConversionFactor => Real.ConversionFactor;
            public TimeZoneInfo TimeZone => Real.TimeZone;
            public Curve.CurveNodePeriod CurvePeriod => Real.CurvePeriod;
            public IEnumerable<string> AltExchanges => Real.AltExchanges;
            public TradingSession? TradeSession => Real.TradeSession;
            public string PutCall => Real.PutCall;
            public string FidGroup => Real.FidGroup;
            public string DataProvider => Real.DataProvider;
            public string NativeFrequency => Real.NativeFrequency;
            public string Copyright => Real.Copyright;
            public override string ToString() => Real.ToString();
        }

        /// <summary>
        /// Closes the generic base over MarketSymbolLeaf for leaves with no richer interface.
        /// </summary>
        class MarketSymbolLeafWrapper
            : MarketSymbolLeafWrapperBase<MarketSymbolLeaf>
        {
            public MarketSymbolLeafWrapper(MarketSymbolLeaf real) : base(real) { }
        }

        /// <summary>
        /// Base for branch wrappers. It forwards branch members to Real and wraps child branches
        /// and leaves lazily, linking each child branch wrapper back to this one as Parent.
        /// </summary>
        abstract class SymbolTreeBranchWrapper
            : SyncStatusWrapper<SymbolTreeBranch>,
                SymbolTreeBranch
        {
            /// <summary>
            /// Set by the constructor and cleared on disposal. It is null for a branch created
            /// without a parent.
            /// </summary>
            SymbolTreeBranchWrapper _parent;

            protected SymbolTreeBranchWrapper(SymbolTreeBranch real, SymbolTreeBranchWrapper parent) : base(real, false) { _parent = parent; }

            public SymbolTreeBranch Parent => _parent;

            public string OriginalId => Real.OriginalId;

            EnumerableWrapper<SymbolTreeBranch, SymbolTreeBranchWrapper> _childBranches;
            /// <summary>
            /// Built on first access. The lambda reads Real.ChildBranches when the collection needs
            /// it, and WrapperFunc turns each real child into a wrapper with this branch as parent.
            /// </summary>
            public IEnumerable<SymbolTreeBranch> ChildBranches
                => _childBranches ??
                    (_childBranches = new EnumerableWrapper<SymbolTreeBranch, SymbolTreeBranchWrapper>(() => Real.ChildBranches, WrapperFunc));

            EnumerableWrapper<SymbolTreeLeaf, ISymbolTreeLeafWrapper> _childLeaves;
            /// <summary>
            /// Uses the same lazy pattern as ChildBranches, with __leafWrapper converting each real
            /// leaf.
            /// </summary>
            public IEnumerable<SymbolTreeLeaf> ChildLeaves
                => _childLeaves ??
                    (_childLeaves = new EnumerableWrapper<SymbolTreeLeaf, ISymbolTreeLeafWrapper>(() => Real.ChildLeaves, __leafWrapper));

            public string Name => Real.Name;

            public bool IsUserPermissioned => Real.IsUserPermissioned;

            public bool IsLoaded => Real.IsLoaded;

            public bool TableSupported => Real.TableSupported;

            public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => Real.NodeAttributes;
            public bool CanCreateFolder => Real.CanCreateFolder;
            public bool CanCreateFormula => Real.CanCreateFormula;
            public UserDefinedFormulaVisibility? Visibility => Real.Visibility;


            /// <summary>
            /// Delegates directly, so the returned list holds whatever Real supplies, not leaf
            /// wrappers made here.
            /// </summary>
            public DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit = default, int? countLimit = default)
                => Real.GetChildLeavesRecursive(depthLimit, countLimit);

            /// <summary>
            /// Cached so that the same delegate, which captures this as the parent, is handed to
            /// the child-branch collection.
            /// </summary>
            private Func<SymbolTreeBranch, SymbolTreeBranchWrapper> WrapperFunc 

                => _wrapperFunc ?? (_wrapperFunc = real => __branchWrapper(real, this));
            private Func<SymbolTreeBranch, SymbolTreeBranchWrapper> _wrapperFunc;

            /// <summary>
            /// Resets the cached child collection named by the event before forwarding it, so
            /// subscribers that react by enumerating children see the new set. Collections not yet
            /// created are left alone.
            /// </summary>
            protected override void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.MatchesWith("ChildBranches", true))
                    _childBranches?.Reset(true);

                if (e.MatchesWith("ChildLeaves", true))
                    _childLeaves?.Reset(true);

                base.OnRealPropertyChanged(sender, e);
            }
            /// <summary>
            /// Disposes the child collections, then drops them and the parent link, so a disposed
            /// branch keeps no references into the tree.
            /// </summary>
            protected override void OnDispose(bool disposing)
            {
                if (disposing)
                {
                    _childLeaves?.Dispose();
                    _childBranches?.Dispose();
                }

                _childBranches = null;
                _childLeaves = null;

                _parent = null;

                base.OnDispose(disposing);
            }

            public HashSet<string> Exchanges => Real.Exchanges;

            public HashSet<string> SecurityTypes => Real.SecurityTypes;

            public HashSet<string> DataProviders => Real.DataProviders;

            public string Copyright => Real.Copyright;
        }

        /// <summary>
        /// Branch wrapper that also exposes an Id read from the real branch.
        /// </summary>
        class RegularSymbolBranchWrapper
            : SymbolTreeBranchWrapper, WithId
        {
            public RegularSymbolBranchWrapper(SymbolTreeBranch real, SymbolTreeBranchWrapper parent) : base(real, parent) { }

            /// <summary>
            /// Reads Id through a cast of Real to WithId; a real branch that lacks WithId throws
            /// InvalidCastException.
            /// </summary>
            public Suid? Id => ((WithId)(object) Real).Id;
        }

        class LocalSymbolsTreeBranchWrapper
            : SymbolTreeBranchWrapper,
                LocalSymbolTreeBranch
        {
            /// <summary>
            /// Typed copy of the real branch, so the local-branch members can be read without
            /// casting Real.
            /// </summary>
            readonly LocalSymbolTreeBranch _real;
            public LocalSymbolsTreeBranchWrapper(LocalSymbolTreeBranch real, SymbolTreeBranchWrapper parent) 
                : base(real, parent) 
                => _real = real;

            public Suid? Id => _real.Id;
            public Suid? ParentId => _real.ParentId;
            public string Description => _real.Description;
            public bool CanCreateSymbol => _real.CanCreateSymbol;
        }

        class DataHubSymbolTreeBranchWrapper
            : SymbolTreeBranchWrapper,
                DataHubSymbolTreeBranch
        {
            /// <summary>
            /// Typed copy of the real branch, so the data hub members can be read without casting
            /// Real.
            /// </summary>
            readonly DataHubSymbolTreeBranch _real;
            public DataHubSymbolTreeBranchWrapper(DataHubSymbolTreeBranch real, SymbolTreeBranchWrapper parent)
                : base(real, parent)
                => _real = real;

            public Suid? Id => _real.Id;
            public string Description => _real.Description;
            public Suid? ParentId => _real.ParentId;
            public string Namespace => _real.Namespace;
            public string BareName => _real.BareName;
        }

        class UdfSymbolTreeBranchWrapper
            : SymbolTreeBranchWrapper,
                UserDefinedFormulaSymbolTreeBranch
        {
            /// <summary>
            /// Typed copy of the real branch, so the formula-branch members can be read without
            /// casting Real.
            /// </summary>
            readonly UserDefinedFormulaSymbolTreeBranch _real;
            public UdfSymbolTreeBranchWrapper(UserDefinedFormulaSymbolTreeBranch real, SymbolTreeBranchWrapper parent)
                : base(real, parent)
                => _real = real;
                
            
            public Suid? Id => _real.Id;
            public Suid? ParentId => _real.ParentId;
            public string Namespace => _real.Namespace;
            public string Description => _real.Description;
        }

        class RefreshableSymbolTreeBranchWrapper
            : RegularSymbolBranchWrapper,
                IRefreshable,
                WithExplicitRefresh,
                WithDescription
        {
            /// <summary>
            /// Rejects a real branch that cannot refresh, so the cast in Refresh never fails on an
            /// object built through this constructor.
            /// </summary>
            public RefreshableSymbolTreeBranchWrapper(SymbolTreeBranch real, SymbolTreeBranchWrapper parent)
                : base(real, parent)
            {
                if (real is not IRefreshable)
                    throw new InvalidOperationException("Must implement IRefreshable to be used with RefreshableSymbolTreeBranchWrapper.");
            }

            /// <summary>
            /// Null when the real branch has no description. ExplicitRefresh likewise does nothing
            /// when Real lacks WithExplicitRefresh.
            /// </summary>
            public string Description => (Real as WithDescription)?.Description;
            public void Refresh() => ((IRefreshable)Real).Refresh();
            public void ExplicitRefresh()
            {
                if (Real is WithExplicitRefresh x)
                    x.ExplicitRefresh();
            }
        }

        class RefreshableLocalSymbolsTreeBranchWrapper
            : LocalSymbolsTreeBranchWrapper,
                IRefreshable
        {
            /// <summary>
            /// Rejects a real local branch that is not IRefreshable, so the cast in Refresh holds.
            /// </summary>
            public RefreshableLocalSymbolsTreeBranchWrapper(LocalSymbolTreeBranch real, SymbolTreeBranchWrapper parent)
                : base(real, parent)
            {
                if (real is not IRefreshable)
                    throw new InvalidOperationException("Must implement IRefreshable to be used with RefreshableLocalSymbolsTreeBranchWrapper.");
            }

            public void Refresh() => ((IRefreshable)Real).Refresh();
        }

        class RefreshableDataHubSymbolTreeBranchWrapper
            : DataHubSymbolTreeBranchWrapper,
                IRefreshable
        {
            /// <summary>
            /// Rejects a real data hub branch that is not IRefreshable, so the cast in Refresh
            /// holds.
            /// </summary>
            public RefreshableDataHubSymbolTreeBranchWrapper(DataHubSymbolTreeBranch real, SymbolTreeBranchWrapper parent)
                : base(real, parent)
            {
                if (real is not IRefreshable)
                    throw new InvalidOperationException("Must implement IRefreshable to be used with $RefreshableLocalSymbolsTreeBranchWrapper.");
            }

            public void Refresh() => ((IRefreshable)Real).Refresh();
        }

        class RefreshableUdfSymbolTreeBranchWrapper
            : UdfSymbolTreeBranchWrapper,
                IRefreshable
        {
            /// <summary>
            /// Rejects a real formula branch that is not IRefreshable, so the cast in Refresh
            /// holds.
            /// </summary>
            public RefreshableUdfSymbolTreeBranchWrapper(UserDefinedFormulaSymbolTreeBranch real, SymbolTreeBranchWrapper parent)
                : base(real, parent)
            {
                if (real is not IRefreshable)
                    throw new InvalidOperationException("Must implement IRefreshable to be used with RefreshableUdfSymbolTreeBranchWrapper.");
            }

            public void Refresh() => ((IRefreshable)Real).Refresh();
        }

        /// <summary>
        /// Leaf wrapper typed over LocalSymbolLeaf; all members come from the market leaf base.
        /// </summary>
        class LocalSymbolLeafWrapper
            : MarketSymbolLeafWrapperBase<LocalSymbolLeaf>,
                LocalSymbolLeaf
        {
            public LocalSymbolLeafWrapper(LocalSymbolLeaf real) : base(real) { }
        }

        /// <summary>
        /// Leaf wrapper for data hub leaves that adds the namespace and bare symbol from Real.
        /// </summary>
        class DataHubSymbolLeafWrapper
            : MarketSymbolLeafWrapperBase<DataHubLeaf>,
                DataHubLeaf
        {
            public DataHubSymbolLeafWrapper(DataHubLeaf real) : base(real) { }
            public string Namespace => Real.Namespace;
            public string BareSymbol => Real.BareSymbol;
        }

        partial class SymbolSearchResultWrapper
            : SyncStatusWrapper<SymbolSearchResult>,
                ISymbolSearchResultWrapper
        {
            /// <summary>
            /// Wraps a symbol search result, forwarding its search string and result list.
            /// </summary>
            public SymbolSearchResultWrapper(SymbolSearchResult real) : base(real, true) { }

            public string SearchString => Real.SearchString;

            EnumerableWrapper<SymbolTreeLeaf, ISymbolTreeLeafWrapper> _results;
            public IEnumerable<MarketSymbol> Results => Real.Results;

            /// <summary>
            /// On a Results change, any cached result collection is reset before the event is
            /// forwarded to subscribers.
            /// </summary>
            protected override void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.MatchesWith(nameof(Results), true) && _results != null)
                    _results.Reset(true);

                base.OnRealPropertyChanged(sender, e);
            }
        }

        #endregion
    }
    #endregion
}
