using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Several symbols highlighted together in a symbol selector. Its currency, unit, precision and volatility start as
    /// the value the symbols share (none when they differ) and are applied to them by the conversions popup. It tells
    /// whether the symbols' field sets can be shown as one list and passes on the changes of its symbols.
    /// </summary>
    public class MergedSelectedSymbols : ISelectedSymbol, INotifyPropertyChanged, IEnumerable<SelectedSymbolBase>
    {
        private readonly FieldSetCompatibilityChecker _fieldSets;
        private readonly FieldSetCompatibilityChecker _underlyingFieldSets;
        private Currency _selectedCurrency;
        private ExchangeRateSource _selectedCurrencySource;
        private Unit _selectedUnit;
        private double? _selectedUnitConversionFactor;
        private double? _selectedOptionVolatility;
        private SymbolPrecision _selectedPrecision;

        public static MergedSelectedSymbols Empty { get; } = new MergedSelectedSymbols(null, EmptyArray<SelectedSymbolBase>.Instance);

        public MergedSelectedSymbols(MarketConnection connection, IEnumerable<SelectedSymbolBase> symbols)
        {
            Connection = connection;
            SelectedSymbols = symbols.ToReadOnlyArray();
            _fieldSets = new FieldSetCompatibilityChecker(SelectedSymbols, false);
            _underlyingFieldSets = new FieldSetCompatibilityChecker(SelectedSymbols, true);

            _selectedCurrency = Common(s => s.SelectedCurrency);
            _selectedCurrencySource = Common(s => s.SelectedCurrencySource);
            _selectedUnit = Common(s => s.SelectedUnit);
            _selectedUnitConversionFactor = Common(s => s.SelectedUnitConversionFactor);
            _selectedOptionVolatility = Common(s => s.SelectedOptionVolatility);
            _selectedPrecision = Common(s => s.SelectedPrecision);

            foreach (var symbol in SelectedSymbols)
                symbol.PropertyChanged += OnSymbolPropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MarketConnection Connection { get; }

        public ReadOnlyArray<SelectedSymbolBase> SelectedSymbols { get; }

        public int SymbolCount => SelectedSymbols.Count;

        /// <summary>
        /// True when one of the symbols was not found.
        /// </summary>
        public bool HasInvalidSymbols => SelectedSymbols.Any(s => s.ResolutionResult?.IsValidSymbol == false);

        /// <summary>
        /// True when the symbols' field sets (their own ones, or the underlying ones of a custom field set) are the same
        /// or hold the same fields.
        /// </summary>
        public bool AllMergedSymbolsHaveCompatibleFieldSets(FieldQueryTypeSupport queryType, bool useUnderlyingFieldSet)
        {
            return (useUnderlyingFieldSet ? _underlyingFieldSets : _fieldSets).AllMergedSymbolsHaveCompatibleFieldSets(queryType);
        }

        public MarketSymbol Leaf => SymbolCount == 1 ? SelectedSymbols[0].Leaf : null;

        public SymbolResolutionResult Search => SymbolCount == 1 ? SelectedSymbols[0].Search : null;

        public Currency SelectedCurrency
        {
            get => _selectedCurrency;
            set => Set(ref _selectedCurrency, value, nameof(SelectedCurrency));
        }

        public ExchangeRateSource SelectedCurrencySource
        {
            get => _selectedCurrencySource;
            set => Set(ref _selectedCurrencySource, value, nameof(SelectedCurrencySource));
        }

        public Unit SelectedUnit
        {
            get => _selectedUnit;
            set => Set(ref _selectedUnit, value, nameof(SelectedUnit));
        }

        public double? SelectedUnitConversionFactor
        {
            get => _selectedUnitConversionFactor;
            set => Set(ref _selectedUnitConversionFactor, value, nameof(SelectedUnitConversionFactor));
        }

        public double? SelectedOptionVolatility
        {
            get => _selectedOptionVolatility;
            set => Set(ref _selectedOptionVolatility, value, nameof(SelectedOptionVolatility));
        }

        public SymbolPrecision SelectedPrecision
        {
            get => _selectedPrecision;
            set => Set(ref _selectedPrecision, value, nameof(SelectedPrecision));
        }

        public LeadLagOptions LeadLag => null;

        public RolloverOptions Rollover => null;

        public BasicIsoOption EndIsoOption => null;

        /// <summary>
        /// A merged selection makes no table symbol of its own: each of <see cref="SelectedSymbols"/> does.
        /// </summary>
        public SymbolData AsSymbolData(in QueryContext queryContext) => throw new NotSupportedException();

        public IEnumerator<SelectedSymbolBase> GetEnumerator() => SelectedSymbols.AsEnumerable().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The value all the symbols share; default when they differ.
        /// </summary>
        protected V Common<V>(Func<SelectedSymbolBase, V> value)
        {
            if (SymbolCount == 0)
                return default;
            var first = value(SelectedSymbols[0]);
            return SelectedSymbols.All(s => Equals(value(s), first)) ? first : default;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Set<V>(ref V field, V value, string propertyName)
        {
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _fieldSets.InvalidateCachedResult();
            _underlyingFieldSets.InvalidateCachedResult();
            PropertyChanged?.Invoke(this, e);
        }
    }
}
