/*
 * Carries saved default currency and unit conversions onto symbols as they join a selected-symbols
 * model, and records the user's later choices as new defaults. Collection changes enter new
 * symbols into a table of records and subscribe to their property changes. Each property change
 * calls Initialize, which waits until a symbol's currency status and unit list leave NotStarted,
 * then applies any matching default once and drops the symbol from the table. Writes made by the
 * helper run under a suppression flag, so they are not saved back as defaults.
 */
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Storm.DataSource;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Holds the conversion settings and hooks the model's CollectionChanged, so one instance
    /// tracks one model for its lifetime.
    /// </summary>
    internal class SymbolSettingsHelper<T, C> where T : C where C : ISelectedSymbol
    {
        public SymbolSettingsHelper(ConnectionSet connectionSet, SelectedSymbolsModel<T, C> model, IConversionSettings conversionSettings)
        {
            connectionSet.ThrowIfNull(nameof(connectionSet));
            model.ThrowIfNull(nameof(model));
            conversionSettings.ThrowIfNull(nameof(conversionSettings));

            // Looked up once here; Initialize later checks stored source codes against this
            // facet's supported exchange-rate sources.
            _liveExchangeRateSources = connectionSet.AsFacet<LiveExchangeRateSourceListFacet>();
            _model = model;
            _model.CollectionChanged += OnSymbolsCollectionChanged;
            _settings = conversionSettings;
        }

        /// <summary>
        /// Raised at most once per tracked symbol, after both conversions are resolved and at least
        /// one default was written onto it.
        /// </summary>
        public event Action<SelectedSymbol> DefaultSettingsApplied;

        /// <summary>
        /// Symbols added while the returned token is undisposed never get a record, so no defaults
        /// are applied to them, but their later user changes are still saved as defaults.
        /// </summary>
        public IDisposable GetIgnoreNewSymbolsToken()
        {
            return new SymbolAddIgnoreToken(this);
        }

        private void OnSymbolsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // Only symbols still in the table are unsubscribed here before the whole symbol
                // list is re-added.
                case NotifyCollectionChangedAction.Reset:
                    _uninitializedSymbols.Keys.Iter(s => s.PropertyChanged -= OnSymbolPropChanged);
                    _uninitializedSymbols.Clear();
                    AddSymbols(_model.Symbols.OfType<ISelectedSymbol>());
                    break;
                case NotifyCollectionChangedAction.Add:
                    AddSymbols(e.NewItems.OfType<SelectedSymbol>());
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removing the record stops a pending default from being applied to a symbol
                    // that has left the model.
                    e.OldItems.OfType<SelectedSymbol>().Iter(sym =>
                    {
                        _uninitializedSymbols.Remove(sym);
                        sym.PropertyChanged -= OnSymbolPropChanged;
                    });
                    break;
                default:
                    break;
            }

            void AddSymbols(System.Collections.Generic.IEnumerable<ISelectedSymbol> symbols)
            {
                foreach (var sym in symbols.Cast<SelectedSymbol>())
                {
                    // Without a record, Initialize treats the symbol as already initialized.
                    if (!_ignoreNewSymbols)
                        _uninitializedSymbols.Add(sym, new SymbolRecord());
                    sym.PropertyChanged += OnSymbolPropChanged;
                    // Called at once, because a symbol may already be synchronized and raise no
                    // further change to trigger it.
                    Initialize(sym);
                }
            }
        }

        private void OnSymbolPropChanged(object sender, PropertyChangedEventArgs e)
        {
            // Set while Initialize writes defaults, so those writes are not stored back as user
            // choices.
            if (_ignore) return;
            var sym = sender as SelectedSymbol;

            if (sym == null || sym.Status == SynchronizationStatus.NotStarted)
                return;

            // Each property change advances pending initialization; untracked symbols get the
            // shared record with both flags true.
            var rec = Initialize(sym);

            if (sym.Status == SynchronizationStatus.Succeeded)
            {
                string currencyCode = sym.Leaf.TryGetExchangeCurrency(),
                       unitCode = sym.Leaf.TryGetLotUnit();
                switch (e.PropertyName)
                {
                    case nameof(SelectedSymbol.SelectedCurrencySource):
                    case nameof(SelectedSymbol.SelectedCurrency):
                        // E.g. a symbol quoted in USD, switched by the user to source S and EUR,
                        // stores DefaultCurrencyConversions["USD"] = (S, EUR) for later USD
                        // symbols.
                        if (rec.DefaultCurrencyConversionFigured &&
                            !(sym.SelectedCurrencySource is null || sym.SelectedCurrency is null))
                            _settings.DefaultCurrencyConversions[currencyCode] = new CurrencyInfo(sym.SelectedCurrencySource.Code, sym.SelectedCurrency.Code);
                        break;
                    case nameof(SelectedSymbol.SelectedUnit):
                    case nameof(SelectedSymbol.SelectedUnitConversionFactor):
                        // A default is stored only when the chosen unit differs from the native
                        // one; e.g. native "lb" switched to "kg" with factor 0.4536 stores ("kg",
                        // 0.4536) under "lb".
                        if (rec.DefaultUnitConversionResolved && unitCode != sym.SelectedUnitCode)
                            _settings.DefaultUnitConversions[unitCode] = new UnitInfo(sym.SelectedUnitCode, sym.SelectedUnitConversionFactor);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the record that shows how far the symbol's defaults are resolved; a symbol
        /// absent from the table counts as fully initialized.
        /// </summary>
        private SymbolRecord Initialize(SelectedSymbol sym)
        {
            if (!_uninitializedSymbols.TryGetValue(sym, out var rec))
                return SymbolRecord.InitializedRecord;
            // A failed symbol is dropped without applying anything or raising
            // DefaultSettingsApplied.
            if (sym.Status == SynchronizationStatus.Failed)
            {
                _uninitializedSymbols.Remove(sym);
                return SymbolRecord.InitializedRecord; // Should be considered as initialized although symbol invalid
            }
            // The flag is set before the outcome is checked, so currency is resolved exactly once
            // whether or not a default applies.
            if (!rec.DefaultCurrencyConversionFigured && sym.CurrencyStatus != SynchronizationStatus.NotStarted)
            {
                rec.DefaultCurrencyConversionFigured = true;
                if (sym.CurrencyStatus == SynchronizationStatus.Succeeded && sym.IsConversionSupported)
                {
                    string currencyCode = sym.Leaf.TryGetExchangeCurrency();
                    // Applies only while the symbol still shows its own exchange currency, so a
                    // conversion already chosen is not overwritten.
                    if (currencyCode != null && sym.SelectedCurrency.Code == currencyCode &&
                        _settings.DefaultCurrencyConversions.TryGetValue(currencyCode, out var info))
                    {
                        // A stored source code no longer offered by the live sources leaves the
                        // symbol unchanged.
                        var exchangeRateSource = _liveExchangeRateSources.SupportedExchangeRateSources.Items.FirstOrDefault(s => s.Code == info.Source);
                        if (exchangeRateSource != null)
                        {
                            rec.CurrencyConversionApplied = true;
                            using (new EventSupressionToken(this))
                            {
                                sym.SelectedCurrencySource = exchangeRateSource;
                                sym.SelectedCurrency = new Currency(info.Currency, info.Currency);
                            }
                        }
                    }
                }
            }

            // Unit defaults follow the same one-shot pattern as currency, keyed by the symbol's
            // lot unit.
            if (!rec.DefaultUnitConversionResolved && sym.UnitList.Status != SynchronizationStatus.NotStarted)
            {
                rec.DefaultUnitConversionResolved = true;
                if (sym.UnitList.Status == SynchronizationStatus.Succeeded && sym.IsConversionSupported)
                {
                    string unitCode = sym.Leaf.TryGetLotUnit();
                    // The stored target unit must be in the symbol's unit list before it is
                    // selected.
                    if (unitCode != null && sym.SelectedUnitCode == unitCode && _settings.DefaultUnitConversions.TryGetValue(unitCode, out var info) &&
                        sym.UnitList.Items.Any(u => u.Code == info.UnitCode))
                    {
                        rec.UnitConversionsApplied = true;
                        using (new EventSupressionToken(this))
                        {
                            sym.SelectedUnitCode = info.UnitCode;
                            sym.SelectedUnitConversionFactor = info.ConversionFactor;
                        }
                    }
                };
            }
            // Until both halves are resolved the record stays in the table, so a later property
            // change can finish the other half.
            if (rec.DefaultConversionsResolved)
            {
                if (rec.CurrencyConversionApplied || rec.UnitConversionsApplied)
                    DefaultSettingsApplied?.Invoke(sym);
                _uninitializedSymbols.Remove(sym);
            }

            return rec;
        }

        private readonly SelectedSymbolsModel<T, C> _model;
        private readonly IConversionSettings _settings;
        private readonly LiveExchangeRateSourceListFacet _liveExchangeRateSources;
        /// <summary>
        /// True only inside an EventSupressionToken scope.
        /// </summary>
        private bool _ignore;
        /// <summary>
        /// True only while a SymbolAddIgnoreToken is undisposed.
        /// </summary>
        private bool _ignoreNewSymbols;
        /// <summary>
        /// Per-symbol progress of default resolution; the two Applied flags decide whether
        /// DefaultSettingsApplied fires.
        /// </summary>
        private class SymbolRecord
        {
            public bool Resolved { get; set; }

            public bool DefaultUnitConversionResolved { get; set; }

            public bool DefaultCurrencyConversionFigured { get; set; }

            public bool UnitConversionsApplied { get; set; }

            public bool CurrencyConversionApplied { get; set; }

            /// <summary>
            /// Both flags must be true before the record is removed from the table.
            /// </summary>
            public bool DefaultConversionsResolved => DefaultUnitConversionResolved && DefaultCurrencyConversionFigured;

            /// <summary>
            /// One shared instance returned for untracked or failed symbols; Initialize never
            /// modifies it.
            /// </summary>
            public static SymbolRecord InitializedRecord { get; } = new SymbolRecord()
            {
                DefaultUnitConversionResolved = true,
                DefaultCurrencyConversionFigured = true
            };
        }

        /// <summary>
        /// Sets the owner's flag on construction and clears it on Dispose, with no nesting count.
        /// </summary>
        private class SymbolAddIgnoreToken : IDisposable
        {
            public SymbolAddIgnoreToken(SymbolSettingsHelper<T, C> owner)
            {
                _owner = owner;
                _owner._ignoreNewSymbols = true;
            }

            public void Dispose()
            {
                _owner._ignoreNewSymbols = false;
            }

            private readonly SymbolSettingsHelper<T, C> _owner;
        }

        /// <summary>
        /// Sets and clears the owner's _ignore around Initialize's own assignments to a symbol.
        /// </summary>
        private class EventSupressionToken: IDisposable
        {
            public EventSupressionToken(SymbolSettingsHelper<T, C> owner)
            {
                _owner = owner;
                _owner._ignore = true;
            }

            public void Dispose()
            {
                _owner._ignore = false;
            }

            private readonly SymbolSettingsHelper<T, C> _owner;
        }
        
        /// <summary>
        /// Symbols whose defaults are still pending; entries leave on removal, failure, reset or
        /// full resolution.
        /// </summary>
        private System.Collections.Generic.Dictionary<SelectedSymbol,SymbolRecord> _uninitializedSymbols  = new System.Collections.Generic.Dictionary<SelectedSymbol,SymbolRecord>();
    }


}
