/*
 * Holds one shared set of display and option analytics settings for quote grids and raises a
 * property change notice only when a setter actually alters a value. Display settings notify at
 * once. The option model, the price selections and the interest rate go through
 * UpdateAnalyticsParameters instead. That method notifies at once and adds an
 * AllOptionAnalyticsParameters notice. While BeginAnalyticsParameterUpdate calls are outstanding,
 * it only records the change in a set. Begin and End calls must pair up, and only the outermost
 * EndAnalyticsParameterUpdate sends the recorded notices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// The defaults come from the public constants and static fields below, which the proxy also
    /// reads when it has no real settings to forward to.
    /// </summary>
    public sealed class BindableQuoteSharedSettings :
        NotifyPropertyChangedBase, IBindableQuoteSharedSettings
    {
        #region Settings

        public const HeatMapMode DefaultHeatMapMode                      = HeatMapMode       .None;
        public const CellChangeColoringMode DefaultCellChangeColoringMode = CellChangeColoringMode.None;
        public const string? DefaultPriceFormatOverride                        = null;
        public const string? DefaultFormulaPriceFormatOverride                 = "0.0000";
        public const bool DefaultShowSymbolDescription                   = false;

        private HeatMapMode               _heatMapMode               = DefaultHeatMapMode;
        private CellChangeColoringMode    _cellChangeColoringMode    = DefaultCellChangeColoringMode;

        /// <summary>
        /// Null stands for TimeDisplay.Local, because the TimeDisplay getter turns null back into
        /// Local.
        /// </summary>
        private TimeDisplay? _dateTimeMode;
        // Can be null
        private PriceFormatType? _priceFormatType;
        private string? _priceFormatOverride = DefaultPriceFormatOverride;
        private string? _formulaPriceFormatOverride = DefaultFormulaPriceFormatOverride;
        private string? _dateFormatOverride;

        private bool _showSymbolDescription        = DefaultShowSymbolDescription;

        #endregion
        #region Analytics Parameters

        public const bool DefaultAnalyticsEnabled = false;
        public const string? DefaultOptionModel = "bs";
        public const int DefaultAnalyticsParameterSuppressLevel = 0;

        /// <summary>
        /// These are static readonly rather than const because nullable structs and double? cannot
        /// be constants.
        /// </summary>
        public static readonly PriceSelection? DefaultContractPriceSelection = null;
        public static readonly PriceSelection? DefaultUnderlierPriceSelection = null;
        public static readonly double? DefaultInterestRate = null;

        private bool _analyticsEnabled = DefaultAnalyticsEnabled;
        private string? _optionModel = DefaultOptionModel;
        private PriceSelection? _contractPriceSelection = DefaultContractPriceSelection;
        private PriceSelection? _underlierPriceSelection = DefaultUnderlierPriceSelection;
        private double? _interestRate = DefaultInterestRate;

        /// <summary>
        /// Holds the notices pending for the current batch. Each property always passes its own
        /// static args instance, so the set keeps one entry per changed property however many times
        /// that property is set.
        /// </summary>
        private readonly HashSet<PropertyChangedEventArgs> _analyticsPropertyUpdates = new HashSet<PropertyChangedEventArgs>();
        /// <summary>
        /// Nesting depth of analytics batches; zero means notices go out immediately.
        /// </summary>
        private int _analyticsParameterSuppressLevel = DefaultAnalyticsParameterSuppressLevel;

        #endregion

        public HeatMapMode HeatMapMode
        {
            get { return _heatMapMode; }
            set
            {
                if (value != _heatMapMode)
                {
                    _heatMapMode = value;
                    NotifyPropertyChanged(HeatMapModePropertyArgs);
                }
            }
        }
        /// <summary>
        /// One args instance is shared by every HeatMapMode notice, so raising it allocates
        /// nothing.
        /// </summary>
        public static readonly PropertyChangedEventArgs HeatMapModePropertyArgs = new PropertyChangedEventArgs(nameof(HeatMapMode));

        public CellChangeColoringMode CellChangeColoringMode
        {
            get { return _cellChangeColoringMode; }
            set
            {
                if (_cellChangeColoringMode != value)
                {
                    _cellChangeColoringMode = value;
                    NotifyPropertyChanged(CellChangeColoringModePropertyArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs CellChangeColoringModePropertyArgs = new PropertyChangedEventArgs(nameof(CellChangeColoringMode));

        public TimeDisplay TimeDisplay
        {
            get { return _dateTimeMode ?? TimeDisplay.Local; }
            set
            {
                // Compares with the effective value, not the raw field, so setting Local while the
                // field is null raises no notice.
                if (value != TimeDisplay)
                {
                    _dateTimeMode = value.NullIfDefault(TimeDisplay.Local);
                    NotifyPropertyChanged(DateTimeModePropertyArgs);
                }
            }
        }
        /// <summary>
        /// Carries the TimeDisplay property name, even though the field is named after the
        /// date-time mode.
        /// </summary>
        public static readonly PropertyChangedEventArgs DateTimeModePropertyArgs = new PropertyChangedEventArgs(nameof(TimeDisplay));

        public PriceFormatType PriceFormatType
        {
            get { return _priceFormatType ?? PriceFormatType.Unspecified; }
            set
            {
                if (value != PriceFormatType)
                {
                    // Unspecified is stored as null, which matches the getter's fallback, so both
                    // read back as Unspecified.
                    _priceFormatType = value.NullIfDefault(PriceFormatType.Unspecified);
                    NotifyPropertyChanged(PriceFormatTypeArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs PriceFormatTypeArgs = new PropertyChangedEventArgs(nameof(PriceFormatType));


        public string? PriceFormatOverride
        {
            get { return _priceFormatOverride; }
            set
            {
                // object.Equals treats two nulls as equal and compares non-null strings by
                // content.
                if (!Equals(value, _priceFormatOverride))
                {
                    _priceFormatOverride = value;
                    NotifyPropertyChanged(PriceFormatOverrideArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs PriceFormatOverrideArgs = new PropertyChangedEventArgs(nameof(PriceFormatOverride));

        public string? DateFormatOverride
        {
            get { return _dateFormatOverride; }
            set
            {
                if (!Equals(value, _dateFormatOverride))
                {
                    _dateFormatOverride = value;
                    NotifyPropertyChanged(DateFormatOverrideArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs DateFormatOverrideArgs = new PropertyChangedEventArgs(nameof(DateFormatOverride));

        public string? FormulaPriceFormatOverride
        {
            get { return _formulaPriceFormatOverride; }
            set
            {
                // Ordinal comparison. Null and an empty string count as different, so switching
                // between them raises a notice.
                if (!string.Equals(value, _formulaPriceFormatOverride))
                {
                    _formulaPriceFormatOverride = value;
                    NotifyPropertyChanged(FormulaPriceFormatOverrideArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs FormulaPriceFormatOverrideArgs = new PropertyChangedEventArgs(nameof(FormulaPriceFormatOverride));
        /// <summary>
        /// Resolves the format for one row from this instance's current overrides, using the rules
        /// of the static overload.
        /// </summary>
        public string? GetEffectivePriceFormatOverride(SymbolEntity? inputSymbol)
        {
            return GetEffectivePriceFormatOverride(inputSymbol, _priceFormatOverride, _formulaPriceFormatOverride);
        }

        public bool ShowSymbolDescription
        {
            get { return _showSymbolDescription; }
            set
            {
                if (value != _showSymbolDescription)
                {
                    _showSymbolDescription = value;
                    NotifyPropertyChanged(ShowSymbolDescriptionPropertyArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs ShowSymbolDescriptionPropertyArgs = new PropertyChangedEventArgs(nameof(ShowSymbolDescription));

        public bool AnalyticsEnabled
        {
            get { return _analyticsEnabled; }
            set
            {
                if (value != _analyticsEnabled)
                {
                    _analyticsEnabled = value;
                    // Raised directly rather than through UpdateAnalyticsParameters. Enabling or
                    // disabling analytics is therefore never held back by a batch and sends no
                    // AllOptionAnalyticsParameters notice.
                    NotifyPropertyChanged(AnalyticsEnabledPropertyArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs AnalyticsEnabledPropertyArgs = new PropertyChangedEventArgs(nameof(AnalyticsEnabled));

        public string? OptionModel
        {
            get { return _optionModel; }
            set
            {
                if (!string.Equals(value, _optionModel))
                {
                    // Null and empty both clear the model, and a valid specifier is stored
                    // lowercased. Any other text throws before the field or any notice changes.
                    if (string.IsNullOrEmpty(value))
                        _optionModel = null;
                    else if (OptionAnalyticsModels.IsValidModel(value!))
                        _optionModel = value!.ToLowerInvariant();
                    else throw new System.ArgumentException("Invalid Option Analytics model specifier.", "OptionModel:value");
                    // Goes through the batching path, so an Assign of several parameters can
                    // combine their notices.
                    UpdateAnalyticsParameters(OptionModelPropertyArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs OptionModelPropertyArgs = new PropertyChangedEventArgs(nameof(OptionModel));

        public PriceSelection? ContractPriceSelection
        {
            get { return _contractPriceSelection; }
            set
            {
                // Nullable.Equals treats two nulls as equal and otherwise compares the underlying
                // values.
                if (!Nullable.Equals(value, _contractPriceSelection))
                {
                    _contractPriceSelection = value;
                    UpdateAnalyticsParameters(ContractPriceSelectionPropertyArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs ContractPriceSelectionPropertyArgs = new PropertyChangedEventArgs(nameof(ContractPriceSelection));

        public PriceSelection? UnderlierPriceSelection
        {
            get { return _underlierPriceSelection; }
            set
            {
                if (!Nullable.Equals(value, _underlierPriceSelection))
                {
                    _underlierPriceSelection = value;
                    UpdateAnalyticsParameters(UnderlierPriceSelectionPropertyArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs UnderlierPriceSelectionPropertyArgs = new PropertyChangedEventArgs(nameof(UnderlierPriceSelection));

        public double? InterestRate
        {
            get { return _interestRate; }
            set
            {
                // Compared with EpsilonCompare.Equals instead of ==. The value is stored and
                // notified only when that call reports a difference.
                if (!EpsilonCompare.Equals(value, _interestRate))
                {
                    _interestRate = value;
                    UpdateAnalyticsParameters(InterestRatePropertyArgs);
                }
            }
        }
        public static readonly PropertyChangedEventArgs InterestRatePropertyArgs = new PropertyChangedEventArgs(nameof(InterestRate));

        /// <summary>
        /// Explicit interface members let generic code such as OptionAnalyticsHelpers.Assign batch
        /// changes without knowing the concrete type.
        /// </summary>
        void ISuppressableAnalyticsSettings.BeginUpdate()
        {
            BeginAnalyticsParameterUpdate();
        }
        bool ISuppressableAnalyticsSettings.EndUpdate()
        {
            return EndAnalyticsParameterUpdate();
        }

        public void BeginAnalyticsParameterUpdate()
        {
            // Entering the outermost batch discards anything left over. It also pulls a negative
            // depth, left by unmatched End calls, back to zero before counting.
            if (_analyticsParameterSuppressLevel <= 0)
            {
                _analyticsParameterSuppressLevel = 0;
                _analyticsPropertyUpdates.Clear();
            }
            ++_analyticsParameterSuppressLevel;
        }

        public bool EndAnalyticsParameterUpdate()
        {
            // Nested example: Begin, Begin, End, End. The first End leaves depth 1 and returns
            // false; the second End reaches 0 and flushes.
            --_analyticsParameterSuppressLevel;
            if (_analyticsParameterSuppressLevel <= 0)
            {
                _analyticsParameterSuppressLevel = 0;
                // True tells the caller that at least one analytics parameter really changed
                // during the batch.
                bool rv = _analyticsPropertyUpdates.Count > 0;
                if (rv)
                {
                    try
                    {
                        // The individual property notices go first, then one
                        // AllOptionAnalyticsParameters notice covers the whole batch.
                        foreach (PropertyChangedEventArgs arg in _analyticsPropertyUpdates)
                            NotifyPropertyChanged(arg);
                        NotifyPropertyChanged(OptionAnalyticsHelpers.AllOptionAnalyticsParametersArgs);
                    }
                    finally
                    {
                        // Cleared in finally, so the set is empty afterwards even if a handler
                        // throws.
                        _analyticsPropertyUpdates.Clear();
                    }
                }
                return rv;
            }
            // An inner End only lowers the depth; nothing is sent and the caller gets false.
            return false;
        }

        private void UpdateAnalyticsParameters(PropertyChangedEventArgs? triggeringProperty = null)
        {
            // Inside a batch the change is only recorded, and the set absorbs a repeat of the same
            // property.
            if (_analyticsParameterSuppressLevel > 0)
            {
                _analyticsPropertyUpdates.Add(triggeringProperty!);
                return;
            }
            // Outside a batch the combined notice comes before the specific property's notice,
            // which is the reverse of the order used when a batch is flushed.
            NotifyPropertyChanged(OptionAnalyticsHelpers.AllOptionAnalyticsParametersArgs);
            if (triggeringProperty != null)
                NotifyPropertyChanged(triggeringProperty);
        }

        /// <summary>
        /// Inline formula rows prefer the formula override and fall back to the price override.
        /// With the defaults (price null, formula "0.0000"), a formula row gets "0.0000" and a
        /// plain symbol row gets null.
        /// </summary>
        internal static string? GetEffectivePriceFormatOverride(SymbolEntity? inputSymbol, string? priceFormatOverride, string? formulaPriceFormatOverride)
        {
            if (inputSymbol.IsInlineFormula())
                return formulaPriceFormatOverride ?? priceFormatOverride;
            // A symbol that is not an inline formula uses only the price override, and a null
            // symbol that reaches this line gets null.
            return inputSymbol is object ? priceFormatOverride : null;
        }

        /// <summary>
        /// One shared instance built with every default value.
        /// </summary>
        public static readonly BindableQuoteSharedSettings Empty = new BindableQuoteSharedSettings();
    }
}
