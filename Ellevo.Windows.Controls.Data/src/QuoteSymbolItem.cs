/*
 * Wraps a resolved market symbol and its folder-path query as a list item that tracks the user's
 * unit, conversion factor, currency and exchange-rate source, and writes those choices back into a
 * symbol entity. The leaf and path results raise property changes, and the item passes them on as
 * its own notifications. A change of symbol reloads the unit list through the connection's
 * UnitFacet. Selections are kept only as codes, where null means "follow the leaf's default", and
 * the selected objects are looked up again from the live lists on every read. AsSymbolEntity
 * copies the template's parameters and adds unit and currency parameters only when they differ
 * from the defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Windows.Controls.Data.SymbolItem;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Item for one quote symbol; the chain variant below reuses all of it and only changes the
    /// display name and the entity type produced.
    /// </summary>
    public class QuoteSymbolItem : CurrencyAwareSymbolItem, SymbolEntityConvertible, IUnitConversionCapable, ICurrencyConversionCapable
    {
        /// <summary>
        /// Resolved symbol whose Symbol, Description, ExchangeCurrency and LotUnit changes drive
        /// the unit reload and the default unit and currency notifications.
        /// </summary>
        private readonly SymbolResolutionResult _leaf;
        /// <summary>
        /// Folder query; its Paths are read only while its Status is RecentlyUpdated.
        /// </summary>
        private readonly SymbolTreePathQueryResult _path;
        /// <summary>
        /// Null when the three-argument constructor is used; otherwise a private clone whose
        /// parameters are carried into every entity built by PopulateSymbolEntity.
        /// </summary>
        private readonly SymbolEntity _template;
        private LiveList<Unit> _unitList;
        /// <summary>
        /// Symbol the current unit list was requested for; the setter compares against it so the
        /// list is reloaded only when the symbol really changes.
        /// </summary>
        private string _unitListQuerySymbol;
        /// <summary>
        /// Null means the leaf's lot unit is in effect; see SelectedUnitCode.
        /// </summary>
        private string _selectedUnitCode;
        /// <summary>
        /// Holds conversion factors per unit code, filled from the template's TargetUnit and from
        /// user edits.
        /// </summary>
        private readonly UnitConversionFactorStore _unitFactorStore;
        /// <summary>
        /// Null means the leaf's exchange currency is in effect.
        /// </summary>
        private string _selectedCurrencyCode;
        /// <summary>
        /// Null means ExchangeRateSource.DefaultCode is in effect.
        /// </summary>
        private string _selectedExchangeRateSourceCode;

        /// <summary>
        /// Value reported by ItemType for this class and for the chain subclass, which does not
        /// override it.
        /// </summary>
        public const string ItemTypeName = "QuoteSymbol";

        /// <summary>
        /// Both query results must be non-null; their handlers are attached before the first
        /// unit-list request so no later change is missed.
        /// </summary>
        public QuoteSymbolItem(SymbolResolutionResult symbolTreeLeaf, SymbolTreePathQueryResult symbolTreePath, MarketConnection marketConnection)
            : base(marketConnection)
        {
            if (null == symbolTreeLeaf)
            {
                throw new ArgumentNullException("symbolTreeLeaf");
            }
            if (null == symbolTreePath)
            {
                throw new ArgumentNullException("symbolTreePath");
            }

            _leaf = symbolTreeLeaf;
            _leaf.PropertyChanged += OnSymbolLeafPropertyChanged;
            _path = symbolTreePath;
            _path.PropertyChanged += OnSymbolTreePathPropertyChanged;
            _unitFactorStore = new UnitConversionFactorStore();
            // The field starts as null and SymbolExpression never returns null, so this assignment
            // always triggers one LoadUnitConversions call.
            UnitListQuerySymbol = SymbolExpression;
        }

        /// <summary>
        /// Runs the basic constructor first, so the unit list has already been requested when the
        /// template's selections are applied.
        /// </summary>
        public QuoteSymbolItem(SymbolResolutionResult symbolTreeLeaf, SymbolTreePathQueryResult symbolTreePath, MarketConnection marketConnection, SymbolEntity templateEntity)
            : this(symbolTreeLeaf, symbolTreePath, marketConnection)
        {
            if (null == templateEntity)
            {
                throw new ArgumentNullException("templateEntity");
            }

            _template = (SymbolEntity)templateEntity.Clone(); // Caution: this is the only place where we need to clone the object - const-correctness of the client code!

            // Fills the selection fields directly, without change notifications.
            InitializeFromEntity(_template);
        }

        /// <summary>
        /// Resolves the leaf and the folder path through the connection's SymbolSearchFacet and
        /// passes the entity itself as template, so it gets cloned.
        /// </summary>
        public QuoteSymbolItem(SingleSymbolEntity symbolEntity, MarketConnection marketConnection)
            : this(marketConnection.AsFacet<SymbolSearchFacet>().Resolve(symbolEntity), marketConnection.AsFacet<SymbolSearchFacet>().GetSymbolTreePath(symbolEntity.TryRender()), marketConnection, symbolEntity)

        {
        }

        /// <summary>
        /// Only a ParametrizedSymbolEntity carries parameters; any other entity leaves every
        /// selection at its default.
        /// </summary>
        protected virtual void InitializeFromEntity(SymbolEntity entity)
        {
            ParametrizedSymbolEntity parametrizedEntity = entity as ParametrizedSymbolEntity;
            if (null != parametrizedEntity)
            {
                foreach (var parameter in parametrizedEntity)
                {
                    InitializeFromEntityParameter(parameter);
                }
            }
        }

        /// <summary>
        /// Takes the first matching kind per parameter and ignores parameter types other than
        /// TargetUnit and TargetCurrency.
        /// </summary>
        protected virtual void InitializeFromEntityParameter(Parameter parameter)
        {
            TargetUnit unit = parameter as TargetUnit;
            if (null != unit)
            {
                // A TargetUnit always overwrites the unit selection, but its factor is stored only
                // when it has both a code and a factor.
                _selectedUnitCode = unit.Value;
                if (null != _selectedUnitCode)
                {
                    var conversionFactor = unit.ConversionFactor;
                    if (conversionFactor.HasValue)
                    {
                        _unitFactorStore[_selectedUnitCode] = conversionFactor.Value;
                    }
                }
                return;
            }

            TargetCurrency currency = parameter as TargetCurrency;
            // The currency is taken only when HasCurrency already holds, which depends on the
            // leaf's exchange currency and the available sources at construction time.
            if (null != currency && HasCurrency)
            {
                _selectedCurrencyCode = currency.Value;
                _selectedExchangeRateSourceCode = currency.Source;
                return;
            }
        }

        /// <summary>
        /// A null PropertyName means every property changed, so each block below runs.
        /// </summary>
        protected virtual void OnSymbolLeafPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any leaf change re-sets the query symbol, but the setter reloads only when Symbol
            // actually differs; a null Symbol leads to an empty unit list.
            UnitListQuerySymbol = _leaf.Symbol;

            if (null == e.PropertyName || "Symbol" == e.PropertyName) NotifyPropertyChanged(SymbolExpressionArgs);
            if (null == e.PropertyName || "Description" == e.PropertyName) NotifyPropertyChanged(DisplayNameArgs);
            // The exchange currency decides DefaultCurrencyCode, HasCurrency and the filtering of
            // AvailableExchangeRateSources, so all of them are refreshed here.
            if (null == e.PropertyName || "ExchangeCurrency" == e.PropertyName)
            {
                NotifyPropertyChanged(DefaultCurrencyCodeArgs);
                // Re-resolves the selected source against the newly filtered list, which also
                // re-resolves the selected currency.
                if (HasCurrency && AvailableExchangeRateSources.IsNonEmpty())
                {
                    OnAvailableExchangeRateSourcesChanged();
                }

                // With no explicit currency, the effective currency is the default that just
                // changed, so bindings of the selected source are refreshed.
                if (null == _selectedCurrencyCode)
                {
                    NotifyPropertyChanged(SelectedExchangeRateSourceArgs);
                }

                NotifyPropertyChanged(HasCurrencyArgs);
            }
            if (null == e.PropertyName || "LotUnit" == e.PropertyName)
            {
                NotifyPropertyChanged(DefaultUnitCodeArgs);
                // SelectedUnit depends on the lot unit only while no explicit unit is stored.
                if (null == _selectedUnitCode)
                {
                    NotifyPropertyChanged(SelectedUnitArgs);
                }
            }
        }

        /// <summary>
        /// Passes on status and Paths changes of the folder query until it first reports
        /// RecentlyUpdated.
        /// </summary>
        protected virtual void OnSymbolTreePathPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            bool statusMatched = e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, true);
            if (statusMatched || e.MatchesWith("Paths", true))
            {
                if (statusMatched)
                {
                    NotifyPropertyChanged(new PropertyChangedEventArgs("PathStatus"));
                }

                // After the first successful update the handler detaches itself, so the path
                // properties are announced once and later changes of the query are not passed on.
                if (SynchronizationStatus.RecentlyUpdated == _path.Status)
                {
                    _path.PropertyChanged -= OnSymbolTreePathPropertyChanged;
                    NotifyPropertiesChanged(PathsArgs, PrimaryPathArgs, HasPathsArgs);
                }
            }
        }

        protected MarketSymbol Leaf
        {
            get { return _leaf; }
        }

        protected SymbolEntity TemplateEntity
        {
            // Null for items built without a template.
            get { return _template; }
        }

        /// <summary>
        /// Assembles a TargetUnit instance representing the current UI selection.
        /// 
        /// If the resulting value would be identical to the default (unselected) case, returns null.
        /// If the current user selection's is incomplete user, returns <paramref name="previousUnit"/>, keeping the current content.
        /// </summary>
        protected TargetUnit TryGetTargetUnit(TargetUnit previousUnit)
        {
            var selectedUnit = SelectedUnit;
            if (null != selectedUnit)
            {
                if (string.Equals(selectedUnit.Code, DefaultUnitCode))
                {
                    // User has selected the default unit (no need to include in SymbolEntity)
                    return null;
                }
                else if (string.IsNullOrEmpty(selectedUnit.Code))
                {
                    // User has selected something which is only comparable to the existing user-defined unit (relate to several hacks below)
                    return previousUnit;
                }
                else
                {
                    // The factor comes from the store and may be null, in which case the parameter
                    // carries no factor.
                    return TargetUnit.FromUnit(selectedUnit, SelectedUnitConversionFactor);
                }
            }
            // When the unit list has not loaded or lacks the selected code, SelectedUnit is null
            // and no unit parameter is written, even if previousUnit was set.
            return null;
        }

        /// <summary>
        /// Follows the same pattern as TryGetTargetUnit for currency and source: null for the
        /// default pair or when no currency applies, previousCurrency for an empty code, and
        /// otherwise a new parameter.
        /// </summary>
        protected TargetCurrency TryGetTargetCurrency(TargetCurrency previousCurrency)
        {
            if (HasCurrency)
            {
                var selectedCurrency = SelectedCurrency;
                if (null != selectedCurrency)
                {
                    var selectedSource = SelectedExchangeRateSource;
                    // The source must list the selected currency code (ordinal match); otherwise
                    // no currency parameter is produced.
                    if (null != selectedSource && selectedSource.Contains(selectedCurrency.Code, StringComparison.Ordinal))
                    {
                        var currencyCode = selectedCurrency.Code;
                        var sourceCode = selectedSource.SafeGetCode();

                        // Example: with default currency EUR and a source whose code equals
                        // ExchangeRateSource.DefaultCode, selecting EUR from that source writes
                        // nothing.
                        if (String.Equals(currencyCode, DefaultCurrencyCode) &&
                            String.Equals(sourceCode, DefaultExchangeRateSourceCode))
                        {
                            // User has selected default currency and exchange rate source (no need to include in SymbolEntity)
                            return null;
                        }
                        else if (string.IsNullOrEmpty(currencyCode) || string.IsNullOrEmpty(sourceCode))
                        {
                            // User has selected something which is only comparable to the existing user-defined currency/exchange rate source (relate to several hacks below)
                            return previousCurrency;
                        }
                        else
                        {
                            return TargetCurrency.FromCurrency(selectedCurrency, selectedSource);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies every template parameter into entity, holding the unit and currency aside as
        /// fresh copies so that they can serve as previous values while the current selections
        /// decide what is written.
        /// </summary>
        protected virtual void PopulateSymbolEntity(SingleSymbolEntity entity, SymbolEntity templateEntity)
        {
            TargetUnit targetUnit = null;
            TargetCurrency targetCurrency = null;
            ParametrizedSymbolEntity parametrizedEntity = templateEntity as ParametrizedSymbolEntity;
            if (null != parametrizedEntity)
            {
                foreach (var parameter in parametrizedEntity)
                {
                    if (parameter is TargetUnit)
                    {
                        targetUnit = (TargetUnit)parameter;
                        // put an independent copy of the unit parameter in to the result entity
                        targetUnit = new TargetUnit(targetUnit.Value, targetUnit.ConversionFactor);
                    }
                    else if (parameter is TargetCurrency)
                    {
                        targetCurrency = (TargetCurrency)parameter;
                        // put an independent copy of the currency parameter in to the result entity
                        targetCurrency = new TargetCurrency(targetCurrency.Value, targetCurrency.Source);
                    }
                    else
                    {
                        // put all other parameters in to the result entity unchanged
                        entity.Set(parameter);
                    }
                }
            }
            // Unit and currency are applied after all other parameters, and only when the
            // selection yields a non-null value.
            targetUnit = TryGetTargetUnit(targetUnit);
            if (targetUnit != null)
            {
                entity.Set(targetUnit);
            }
            targetCurrency = TryGetTargetCurrency(targetCurrency);
            if (targetCurrency != null)
            {
                entity.Set(targetCurrency);
            }
        }

        /// <summary>
        /// With a null template only the current selections are written.
        /// </summary>
        protected SymbolEntity SetupSymbolEntity(SingleSymbolEntity entity)
        {
            PopulateSymbolEntity(entity, TemplateEntity);
            return entity;
        }

        /// <summary>
        /// Builds a single-symbol entity from the current expression and pairs it with IsResolved.
        /// </summary>
        public virtual SymbolEntityConvertibleResult AsSymbolEntity()
        {
            var asSingleEntity = new SingleSymbolEntity(SymbolExpression);
            var parametrizedEntity = SetupSymbolEntity(asSingleEntity);
            return new SymbolEntityConvertibleResult(parametrizedEntity, IsResolved);
        }

        public override string ItemType
        {
            get { return ItemTypeName; }
        }

        /// <summary>
        /// Uses the leaf's description when it is non-empty, otherwise the symbol expression.
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_leaf.Description))
                {
                    return _leaf.Description;
                }
                else
                {
                    return SymbolExpression;
                }
            }
        }

        public bool IsResolved
        {
            // Only a value of exactly true counts as resolved.
            get { return _leaf.IsValidSymbol == true; }
        }

        public virtual string SymbolExpression
        {
            get
            {
                // Never null, so callers and the unit query never receive null from here.
                return _leaf.Symbol ?? string.Empty;
            }
        }

        /// <summary>
        /// Example: unit "kg" with factor 2.5 and currency "EUR" from a source coded "SRC" gives
        /// "kg×2.5, EUR (SRC)"; the factor is formatted with the current culture.
        /// </summary>
        public virtual string Summary
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                var unit = SelectedUnit;
                if (null != unit)
                {
                    sb.Append(unit.Code);
                    var conversionFactor = SelectedUnitConversionFactor;
                    if (conversionFactor.HasValue)
                    {
                        // The factor is shown only when the store has one for the selected unit.
                        sb.Append('×').Append(conversionFactor.Value);
                    }
                }
                if (HasCurrency)
                {
                    var currency = SelectedCurrency;
                    if (null != currency)
                    {
                        // The separator appears only when a unit part was written first.
                        if (sb.Length > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(currency.Code);
                        var source = SelectedExchangeRateSource;
                        if (null != source)
                        {
                            sb.Append(" (").Append(source.Code).Append(')');
                        }
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// True for QuoteSymbolChainItem and any class derived from it.
        /// </summary>
        public virtual bool IsChainUnderlier
        {
            get
            {
                return this is QuoteSymbolChainItem;
            }
        }

        #region Paths

        /// <summary>
        /// False until the query is RecentlyUpdated; Paths is non-null whenever the first condition
        /// holds.
        /// </summary>
        public bool HasPaths
        {
            get { return SynchronizationStatus.RecentlyUpdated == _path.Status && Paths.IsNonEmpty(); }
        }

        /// <summary>
        /// First folder's path, or null before the query has updated or when it returned no
        /// folders.
        /// </summary>
        public string PrimaryPath
        {
            get
            {
                if (SynchronizationStatus.RecentlyUpdated == _path.Status)
                {
                    var firstOrNullFolder = _path.Paths.FirstOrNull();
                    if (firstOrNullFolder.HasValue)
                    {
                        return firstOrNullFolder.Value.Path;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Null rather than empty before the query has updated, so callers must check for null.
        /// </summary>
        public IEnumerable<SymbolTreeFolder> Paths
        {
            get
            {
                if (SynchronizationStatus.RecentlyUpdated == _path.Status)
                {
                    return _path.Paths;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Raw query status, announced as "PathStatus" by the path handler.
        /// </summary>
        public SynchronizationStatus PathStatus
        {
            get { return _path.Status; }
        }

        #endregion

        #region UnitConversions
        /// <summary>
        /// Also false while the list is still loading.
        /// </summary>
        public bool HasUnits
        {
            get { return AvailableUnits.IsNonEmpty(); }
        }

        /// <summary>
        /// Returns the shared empty instance until the unit list reports RecentlyUpdated.
        /// </summary>
        public IEnumerable<Unit> AvailableUnits
        {
            get
            {
                if (null != _unitList && SynchronizationStatus.RecentlyUpdated == _unitList.Status)
                {
                    return _unitList.Items;
                }
                else
                {
                    return EmptyEnumerable<Unit>.Instance;
                }
            }
        }

        /// <summary>
        /// Looked up by code on every read, so it becomes null whenever the list is unloaded or
        /// lacks the code.
        /// </summary>
        public Unit SelectedUnit
        {
            get
            {
                return AvailableUnits.GetByCode(SelectedUnitCode, false);
            }
            set
            {
                SetSelectedUnitCode(value.SafeGetCode());
            }
        }

        public double? SelectedUnitConversionFactor
        {
            get
            {
                // The store resolves the factor for the effective unit code against the available
                // units.
                return _unitFactorStore.GetUnitConversionFactor(SelectedUnitCode, AvailableUnits);
            }
            set
            {
                // Notifies only when the store reports that the stored factor changed.
                if (_unitFactorStore.SetConversionFactor(value, SelectedUnitCode, AvailableUnits))
                {
                    NotifyPropertyChanged(SelectedUnitConversionFactorArgs);
                    NotifyPropertyChanged(SummaryArgs);
                }
            }
        }

        protected LiveList<Unit> UnitList
        {
            get { return _unitList; }
            // Moves the change handler from the old list to the new one, then calls it with null
            // args so dependent properties refresh even if the new list has already loaded.
            private set
            {
                if (value != _unitList)
                {
                    _unitList.SafeRemoveHandler(OnUnitListPropertyChanged);
                    _unitList = value;
                    _unitList.SafeAddHandler(OnUnitListPropertyChanged);
                    OnUnitListPropertyChanged(this, null);
                }
            }
        }

        protected string UnitListQuerySymbol
        {
            get { return _unitListQuerySymbol; }
            // Reloads only on a real change, which keeps repeated leaf notifications from
            // requesting the same list again.
            set
            {
                if (!string.Equals(value, _unitListQuerySymbol))
                {
                    _unitListQuerySymbol = value;
                    LoadUnitConversions(this.Connection);
                }
            }
        }

        protected string DefaultUnitCode
        {
            // The leaf's lot unit, used whenever no explicit unit is stored.
            get { return _leaf.TryGetLotUnit(); }
        }

        protected string SelectedUnitCode
        {
            get { return _selectedUnitCode ?? DefaultUnitCode; }
        }

        /// <summary>
        /// Compares against the effective code, so choosing the default while none is stored
        /// changes nothing and the item keeps following the default; with forceNotify the value is
        /// written even when equal, which makes it an explicit selection.
        /// </summary>
        protected virtual void SetSelectedUnitCode(string value, bool forceNotify = false)
        {
            var curValue = SelectedUnitCode;
            if (!string.Equals(value, curValue) || forceNotify)
            {
                _selectedUnitCode = value;

                NotifyPropertyChanged(SelectedUnitArgs);
                NotifyPropertyChanged(SelectedUnitConversionFactorArgs);
                NotifyPropertyChanged(SummaryArgs);
            }
        }

        /// <summary>
        /// A null query symbol, null connection or missing UnitFacet clears the list instead of
        /// keeping the old one.
        /// </summary>
        private void LoadUnitConversions(MarketConnection connection)
        {
            // Reads the field rather than a parameter, so the symbol must already be stored before
            // this runs.
            if (null != _unitListQuerySymbol && null != connection)
            {
                var unitConversionFacet = connection.AsFacet<UnitFacet>();
                if (null != unitConversionFacet)
                {
                    UnitList = unitConversionFacet.GetPossibleUnitConversions(_unitListQuerySymbol);
                    return;
                }
            }
            UnitList = null;
        }

        /// <summary>
        /// Runs for every unit-list change and on each list swap.
        /// </summary>
        protected virtual void OnUnitListPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            NotifyPropertyChanged(AvailableUnitsArgs);
            // Re-resolves the stored unit against the new list and forces notification so that the
            // factor and Summary bindings follow.
            SetSelectedUnitCode(SelectedUnit.SafeGetCode(), true); // force a notify so that dependent properties will be notified
            NotifyPropertyChanged(HasUnitsArgs);
            NotifyPropertyChanged(SummaryArgs);
        }
        #endregion

        #region Exchange rates

        /// <summary>
        /// Requires a valid default currency and at least one source that carries it.
        /// </summary>
        public override bool HasCurrency
        {
            get { return IsValidCurrencyCode(DefaultCurrencyCode) && AvailableExchangeRateSources.Any(); }
        }

        /// <summary>
        /// Filters the base sources down to those that carry the default currency; when the base
        /// returns the shared empty instance or the code is invalid, the base sequence is returned
        /// unchanged.
        /// </summary>
        public override IEnumerable<ExchangeRateSource> AvailableExchangeRateSources
        {
            get
            {
                var sources = base.AvailableExchangeRateSources;
                if (!ReferenceEquals(sources, EmptyEnumerable<ExchangeRateSource>.Instance))
                {
                    var code = DefaultCurrencyCode;
                    if (IsValidCurrencyCode(code))
                    {
                        // The filter is lazy and is evaluated again on each enumeration.
                        return sources.Where((source) => source.Contains(code, StringComparison.Ordinal));
                    }
                }
                return sources;
            }
        }

        /// <summary>
        /// Null whenever no currency applies, regardless of the stored code.
        /// </summary>
        public ExchangeRateSource SelectedExchangeRateSource
        {
            get
            {
                if (!HasCurrency)
                {
                    return null;
                }

                return AvailableExchangeRateSources.GetByCode(SelectedExchangeRateSourceCode, true);
            }
            set
            {
                SetSelectedExchangeRateSourceCode(value.SafeGetCode());
            }
        }

        /// <summary>
        /// The currencies offered are those of the selected source, so changing the source changes
        /// this list.
        /// </summary>
        public IEnumerable<Currency> AvailableCurrencies
        {
            get
            {
                if (HasCurrency)
                {
                    var selectedRateSource = SelectedExchangeRateSource;
                    if (null != selectedRateSource)
                    {
                        return selectedRateSource.Currencies;
                    }
                }
                return EmptyEnumerable<Currency>.Instance;
            }
        }

        public Currency SelectedCurrency
        {
            get
            {
                if (!HasCurrency)
                {
                    return null;
                }

                return AvailableCurrencies.GetByCode(SelectedCurrencyCode, true);
            }
            set
            {
                SetSelectedCurrencyCode(value.SafeGetCode());
            }
        }

        /// <summary>
        /// The leaf's exchange currency; it drives HasCurrency and the source filtering.
        /// </summary>
        public string DefaultCurrencyCode
        {
            get
            {
                return _leaf.TryGetExchangeCurrency();
            }
        }

        protected string DefaultExchangeRateSourceCode
        {
            get { return ExchangeRateSource.DefaultCode; }
        }

        /// <summary>
        /// Null when no currency applies; otherwise the stored code or the default code.
        /// </summary>
        protected string SelectedExchangeRateSourceCode
        {
            get
            {
                if (!HasCurrency)
                {
                    return null;
                }

                return _selectedExchangeRateSourceCode ?? DefaultExchangeRateSourceCode;
            }
        }

        /// <summary>
        /// Null when no currency applies; otherwise the stored code or the leaf's exchange
        /// currency.
        /// </summary>
        protected string SelectedCurrencyCode
        {
            get
            {
                if (!HasCurrency)
                {
                    return null;
                }

                return _selectedCurrencyCode ?? DefaultCurrencyCode;
            }
        }

        /// <summary>
        /// Does nothing and returns false when no currency applies. It compares first with the
        /// stored field and then with the effective code, so storing a value equal to the effective
        /// default reports no change even though the field is now set. Example: field null and
        /// default D, value D gives field D and a return of false.
        /// </summary>
        protected virtual bool SetSelectedExchangeRateSourceCode(string value, bool forceNotify = false)
        {
            var hasCurrency = HasCurrency;
            if (hasCurrency)
            {
                bool valueChanged = !string.Equals(value, _selectedExchangeRateSourceCode);
                if (valueChanged)
                {
                    var oldValue = SelectedExchangeRateSourceCode;
                    _selectedExchangeRateSourceCode = value;
                    valueChanged = !string.Equals(value, oldValue);
                }

                if (valueChanged || forceNotify)
                {
                    NotifyPropertyChanged(SelectedExchangeRateSourceArgs);
                    // A new source may not offer the stored currency, so the currency is
                    // re-resolved in its list with a forced notification.
                    SetSelectedCurrencyCode(AvailableCurrencies.GetByCode(SelectedCurrencyCode, false).SafeGetCode(), true); // force a notify so that dependent properties will be notified
                    NotifyPropertyChanged(AvailableCurrenciesArgs);
                }
                return valueChanged;
            }
            return false;
        }

        /// <summary>
        /// Uses the same two-step comparison as the source setter: the field is updated first, and
        /// the return value tells whether the effective currency changed.
        /// </summary>
        protected virtual bool SetSelectedCurrencyCode(string value, bool forceNotify = false)
        {
            var hasCurrency = HasCurrency;
            if (hasCurrency)
            {
                bool valueChanged = !string.Equals(value, _selectedCurrencyCode);
                if (valueChanged)
                {
                    var oldValue = SelectedCurrencyCode;
                    _selectedCurrencyCode = value;
                    valueChanged = !string.Equals(value, oldValue);
                }

                if (valueChanged || forceNotify)
                {
                    NotifyPropertyChanged(SelectedCurrencyArgs);
                    NotifyPropertyChanged(SummaryArgs);
                }
                return valueChanged;
            }
            return false;
        }

        /// <summary>
        /// Takes effect only when a currency applies; it re-resolves the selected source against
        /// the current list with a forced notification.
        /// </summary>
        protected override void OnAvailableExchangeRateSourcesChanged()
        {
            var hasCurrency = HasCurrency;
            if (hasCurrency)
            {
                NotifyPropertyChanged(AvailableExchangeRateSourcesArgs);
                SetSelectedExchangeRateSourceCode(SelectedExchangeRateSource.SafeGetCode(), true); // force a notify so that dependent properties will be notified
            }
        }

        #endregion

        /// <summary>
        /// Units are reloaded for the new connection before the base class handles the change.
        /// </summary>
        protected override void OnMarketConnectionChanged(MarketConnection oldValue, MarketConnection newValue)
        {
            LoadUnitConversions(newValue);

            base.OnMarketConnectionChanged(oldValue, newValue);
        }

        #region Overrides

        public override string ToString()
        {
            return SymbolExpression;
        }

        #endregion

        #region disposing
        /// <summary>
        /// Detaches the leaf, path and unit-list handlers when disposing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _leaf.SafeRemoveHandler(OnSymbolLeafPropertyChanged);
                _path.PropertyChanged -= OnSymbolTreePathPropertyChanged;
                _unitList.SafeRemoveHandler(OnUnitListPropertyChanged);
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Shared event-argument instances reused for every notification of the matching property.
        /// </summary>
        protected internal static readonly PropertyChangedEventArgs SymbolExpressionArgs = new PropertyChangedEventArgs("SymbolExpression");
        protected internal static readonly PropertyChangedEventArgs DisplayNameArgs = new PropertyChangedEventArgs("DisplayName");
        protected internal static readonly PropertyChangedEventArgs SummaryArgs = new PropertyChangedEventArgs("Summary");
        protected internal static readonly PropertyChangedEventArgs HasPathsArgs = new PropertyChangedEventArgs("HasPaths");
        protected internal static readonly PropertyChangedEventArgs PrimaryPathArgs = new PropertyChangedEventArgs("PrimaryPath");
        protected internal static readonly PropertyChangedEventArgs PathsArgs = new PropertyChangedEventArgs("Paths");
        protected internal static readonly PropertyChangedEventArgs HasUnitsArgs = new PropertyChangedEventArgs("HasUnits");
        protected internal static readonly PropertyChangedEventArgs AvailableUnitsArgs = new PropertyChangedEventArgs("AvailableUnits");
        protected internal static readonly PropertyChangedEventArgs DefaultUnitCodeArgs = new PropertyChangedEventArgs("DefaultUnitCode");
        protected internal static readonly PropertyChangedEventArgs SelectedUnitArgs = new PropertyChangedEventArgs("SelectedUnit");
        protected internal static readonly PropertyChangedEventArgs SelectedUnitConversionFactorArgs = new PropertyChangedEventArgs("SelectedUnitConversionFactor");
        protected internal static readonly PropertyChangedEventArgs AvailableExchangeRateSourcesArgs = new PropertyChangedEventArgs("AvailableExchangeRateSources");
        protected internal static readonly PropertyChangedEventArgs SelectedExchangeRateSourceArgs = new PropertyChangedEventArgs("SelectedExchangeRateSource");
        protected internal static readonly PropertyChangedEventArgs AvailableCurrenciesArgs = new PropertyChangedEventArgs("AvailableCurrencies");
        protected internal static readonly PropertyChangedEventArgs SelectedCurrencyArgs = new PropertyChangedEventArgs("SelectedCurrency");
        protected internal static readonly PropertyChangedEventArgs DefaultCurrencyCodeArgs = new PropertyChangedEventArgs("DefaultCurrencyCode");
        protected internal static readonly PropertyChangedEventArgs HasCurrencyArgs = new PropertyChangedEventArgs("HasCurrency");
    }

    /// <summary>
    /// Quote item for a chain underlier; it keeps the template's underlier type and trade session
    /// when converted back.
    /// </summary>
    public class QuoteSymbolChainItem : QuoteSymbolItem
    {
        public QuoteSymbolChainItem(SymbolResolutionResult symbolTreeLeaf, SymbolTreePathQueryResult symbolTreePath, MarketConnection marketConnection) 
            : base(symbolTreeLeaf, symbolTreePath, marketConnection)
        {
        }

        public QuoteSymbolChainItem(SymbolResolutionResult symbolTreeLeaf, SymbolTreePathQueryResult symbolTreePath, MarketConnection marketConnection, SymbolEntity templateEntity) 
            : base(symbolTreeLeaf, symbolTreePath, marketConnection, templateEntity)
        {
        }

        /// <summary>
        /// Resolves the leaf and the folder path through the SymbolSearchFacet, like the
        /// single-entity constructor, and uses the chain entity as template.
        /// </summary>
        public QuoteSymbolChainItem(ChainUnderlierEntity symbolEntity, MarketConnection marketConnection)
            : base(marketConnection.AsFacet<SymbolSearchFacet>().Resolve(symbolEntity), marketConnection.AsFacet<SymbolSearchFacet>().GetSymbolTreePath(symbolEntity.TryRender()), marketConnection, symbolEntity)

        {
        }

        public override string DisplayName
        {
            get
            {
                // The base display name with a fixed suffix appended.
                return base.DisplayName.Append(" | symbol chain underlier");
            }
        }

        /// <summary>
        /// Without a ChainUnderlierEntity template it falls back to a single-symbol entity, so the
        /// underlier type and trade session are not kept.
        /// </summary>
        public override SymbolEntityConvertibleResult AsSymbolEntity()
        {
            ChainUnderlierEntity templateEntity = this.TemplateEntity as ChainUnderlierEntity;
            if (null != templateEntity)
            {
                // Rebuilt from the current symbol expression plus the template's underlier type
                // and trade session; the remaining parameters come from SetupSymbolEntity.
                ChainUnderlierEntity parametrizedEntity = new ChainUnderlierEntity(this.SymbolExpression, templateEntity.UnderlierType, templateEntity.TradeSession);
                SetupSymbolEntity(parametrizedEntity);
                return new SymbolEntityConvertibleResult(parametrizedEntity, this.IsResolved);
            }
            return base.AsSymbolEntity();
        }
    }
}
