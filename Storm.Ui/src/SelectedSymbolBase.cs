using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// A symbol picked in an insert window: its resolution on the server and the conversions (currency, unit,
    /// precision) asked for it. Subclasses add what their table needs and make its <see cref="SymbolData"/>.
    /// </summary>
    public abstract class SelectedSymbolBase : ISelectedSymbol, INotifyPropertyChanged
    {
        private readonly SymbolPrecision _defaultPrecision;
        private Currency _selectedCurrency;
        private ExchangeRateSource _selectedCurrencySource;
        private Unit _selectedUnit;
        private string _selectedUnitCode;
        private double? _selectedUnitConversionFactor;
        private SymbolPrecision _selectedPrecision;
        private LiveList<Unit> _unitList;

        protected SelectedSymbolBase(SymbolResolutionResult leaf, MarketConnection connection, SymbolPrecision precision)
        {
            ResolutionResult = leaf;
            Connection = connection;
            _defaultPrecision = precision;
            _selectedPrecision = precision;
            PrecisionComponent = new SymbolPrecisionComponent(this);
        }

        /// <summary>
        /// A symbol read back from a table: the conversions it was inserted with.
        /// </summary>
        protected SelectedSymbolBase(SymbolResolutionResult leaf, MarketConnection connection, SymbolData symbolData, SymbolPrecision precision)
            : this(leaf, connection, precision)
        {
            var conversions = symbolData.Conversions;
            if (conversions == null)
                return;
            _selectedPrecision = conversions.Precision;
            if (conversions.Currency != null)
                _selectedCurrency = new Currency(conversions.Currency, conversions.Currency);
            if (conversions.CurrencySource != null)
                _selectedCurrencySource = new ExchangeRateSource(conversions.CurrencySource, conversions.CurrencySource, new string[0], new string[0]);
            _selectedUnitCode = conversions.Unit;
            _selectedUnitConversionFactor = conversions.UnitConversionFactor;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SymbolResolutionResult ResolutionResult { get; }

        public MarketSymbol Leaf => ResolutionResult;

        public SymbolResolutionResult Search => ResolutionResult;

        public MarketConnection Connection { get; }

        /// <summary>
        /// The precision choice: known once the symbol is resolved.
        /// </summary>
        public SymbolPrecisionComponent PrecisionComponent { get; }

        public bool IsPrecisionSynchronizing => PrecisionComponent.Status == SynchronizationStatus.Synchronizing;

        /// <summary>
        /// The units the symbol's prices may be converted to, as the server lists them.
        /// </summary>
        public LiveList<Unit> UnitList => _unitList ??= Connection.AsFacet<UnitFacet>().GetPossibleUnitConversions(ResolutionResult.Symbol);

        public WithSynchronizationStatus UnitsComponent => UnitList;

        public virtual Currency SelectedCurrency
        {
            get => _selectedCurrency;
            set
            {
                if (Equals(value, _selectedCurrency))
                    return;
                _selectedCurrency = value;
                OnPropertyChanged(nameof(SelectedCurrency));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public virtual ExchangeRateSource SelectedCurrencySource
        {
            get => _selectedCurrencySource;
            set
            {
                if (Equals(value, _selectedCurrencySource))
                    return;
                _selectedCurrencySource = value;
                OnPropertyChanged(nameof(SelectedCurrencySource));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public virtual Unit SelectedUnit
        {
            get => _selectedUnit ??= _selectedUnitCode == null ? null : UnitList.Items.FirstOrDefault(u => u.Code == _selectedUnitCode);
            set
            {
                if (Equals(value, _selectedUnit))
                    return;
                _selectedUnit = value;
                _selectedUnitCode = value?.Code;
                OnPropertyChanged(nameof(SelectedUnit));
                OnPropertyChanged(nameof(SelectedUnitCode));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public string SelectedUnitCode
        {
            get => _selectedUnitCode;
            set
            {
                if (value == _selectedUnitCode)
                    return;
                _selectedUnitCode = value;
                _selectedUnit = null;
                OnPropertyChanged(nameof(SelectedUnit));
                OnPropertyChanged(nameof(SelectedUnitCode));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public virtual double? SelectedUnitConversionFactor
        {
            get => _selectedUnitConversionFactor;
            set
            {
                if (EpsilonCompare.Equals(value, _selectedUnitConversionFactor))
                    return;
                _selectedUnitConversionFactor = value;
                OnPropertyChanged(nameof(SelectedUnitConversionFactor));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public virtual SymbolPrecision SelectedPrecision
        {
            get => _selectedPrecision;
            set
            {
                if (value == _selectedPrecision)
                    return;
                _selectedPrecision = value;
                OnPropertyChanged(nameof(SelectedPrecision));
                PrecisionComponent.OnSummaryChanged();
                OnPropertyChanged(nameof(Summary));
            }
        }

        public virtual double? SelectedOptionVolatility
        {
            get => null;
            set { }
        }

        public virtual BasicIsoOption EndIsoOption => null;

        public virtual LeadLagOptions LeadLag => null;

        public virtual RolloverOptions Rollover => null;

        /// <summary>
        /// The options chosen for the symbol, in a few words.
        /// </summary>
        public virtual string Summary
        {
            get
            {
                var summaryList = GetUnitSummaryList();
                return summaryList.Count > 0 ? string.Join(", ", summaryList) : "Options";
            }
        }

        public abstract SymbolData AsSymbolData(in QueryContext queryContext);

        /// <summary>
        /// The resolution of the symbol and the lists its options come from, as one status.
        /// </summary>
        public WithSynchronizationStatus GetAggregatedStatus() => new CombinedSynchronizationStatus(ResolutionResult, PrecisionComponent);

        protected List<string> GetUnitSummaryList()
        {
            var summaryList = new List<string>();
            if (_selectedCurrency != null)
                summaryList.Add(_selectedCurrencySource != null ? $"{_selectedCurrency.Code} ({_selectedCurrencySource.Code})" : _selectedCurrency.Code);
            if (_selectedUnitCode != null)
                summaryList.Add(_selectedUnitConversionFactor != null ? $"{_selectedUnitCode} x{_selectedUnitConversionFactor}" : _selectedUnitCode);
            return summaryList;
        }

        protected ConversionsBuilder GetConversionsBuilder() => new ConversionsBuilder
        {
            Currency = _selectedCurrency?.Code,
            CurrencySource = _selectedCurrencySource?.Code,
            Unit = _selectedUnitCode,
            UnitConversionFactor = _selectedUnitConversionFactor,
            Precision = _selectedPrecision,
        };

        protected SymbolDataBuilder GetBuilder() => new SymbolDataBuilder
        {
            Symbol = Leaf.Symbol,
            Conversions = new Conversions(GetConversionsBuilder()),
            LeadLag = LeadLag,
            Rollover = Rollover,
            OptionVolatility = SelectedOptionVolatility,
        };

        protected void OnPropertyChanged(string propertyName) => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);

        /// <summary>
        /// The precision chosen for a symbol: its status is the symbol's resolution, its summary the precision when
        /// another than the table's default was chosen.
        /// </summary>
        public sealed class SymbolPrecisionComponent : WithSynchronizationStatus
        {
            private readonly SelectedSymbolBase _owner;

            internal SymbolPrecisionComponent(SelectedSymbolBase owner)
            {
                _owner = owner;
                _owner.ResolutionResult.PropertyChanged += (s, e) => PropertyChanged?.Invoke(this, e);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public SynchronizationStatus Status => _owner.ResolutionResult.Status;

            public string ErrorMessage => _owner.ResolutionResult.ErrorMessage;

            public string Summary => _owner.SelectedPrecision == _owner._defaultPrecision ? string.Empty : _owner.SelectedPrecision.ToString();

            internal void OnSummaryChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Summary)));
        }
    }
}
