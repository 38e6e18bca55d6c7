/*
 * Holds the user's choices for inserting option chains and time series, each exposed as a property
 * that raises change notifications for bound views. The option-chain class reads and writes most
 * values straight through the OptionChain store under fixed keys, passing a default as the
 * fallback. The time-series base class holds the shared defaults and value equality. The plain
 * subclass keeps every value in a field initialized from those defaults and notifies only when a
 * value actually changes.
 */
using System.ComponentModel;
using QuadeRex;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui;

public class InsertOptionChainOptions : IOptionChainPreferences, MutualPreferences, INotifyPropertyChanged
{
    /// <summary>
    /// These are the store keys of the persisted properties. Changing a string here detaches its
    /// property from values already stored under the old key.
    /// </summary>
    private static class SerializationNames
    {
        public const string QuoteDirectionKey = "QuotesDirection";
        public const string ColumnDisplayKey = "ColumnDisplay";
        public const string PrecisionKey = "Precision";
        public const string KeepExistingFormattingKey = "KeepExistingFormatting";
        public const string TimeZoneDisplayKey = "TimeZoneDisplay";
    }

    public QuotesDirection QuotesDirection
    {
        // Nothing is cached, so each get reads the store. The second argument, Instruments, is the
        // fallback default.
        get => StoreKeys.OptionChain.GetValue(SerializationNames.QuoteDirectionKey, QuotesDirection.Instruments);
        set
        {
            // Setters write to the store and notify on every assignment, even when the value is
            // unchanged, unlike the plain time-series options.
            StoreKeys.OptionChain.SetValue(SerializationNames.QuoteDirectionKey, value);
            PropertyChanged?.Invoke(this, nameof(QuotesDirection));
        }
    }

    public ColumnDisplay ColumnDisplay
    {
        get => StoreKeys.OptionChain.GetValue(SerializationNames.ColumnDisplayKey, ColumnDisplay.FieldsAndTimeStamps);
        set
        {
            StoreKeys.OptionChain.SetValue(SerializationNames.ColumnDisplayKey, value);
            PropertyChanged?.Invoke(this, nameof(ColumnDisplay));
        }
    }

    public SymbolPrecision Precision
    {
        get => StoreKeys.OptionChain.GetValue(SerializationNames.PrecisionKey, SymbolPrecision.Normal);
        set
        {
            StoreKeys.OptionChain.SetValue(SerializationNames.PrecisionKey, value);
            PropertyChanged?.Invoke(this, nameof(Precision));
        }
    }

    public bool KeepExistingFormatting
    {
        get => StoreKeys.OptionChain.GetValue(SerializationNames.KeepExistingFormattingKey, false);
        set
        {
            StoreKeys.OptionChain.SetValue(SerializationNames.KeepExistingFormattingKey, value);
            PropertyChanged?.Invoke(this, nameof(KeepExistingFormatting));
        }
    }

    public TimeZoneDisplay TimeZoneDisplay
    {
        get => StoreKeys.OptionChain.GetValue(SerializationNames.TimeZoneDisplayKey, TimeZoneDisplay.InstrumentTime);
        set
        {
            StoreKeys.OptionChain.SetValue(SerializationNames.TimeZoneDisplayKey, value);
            PropertyChanged?.Invoke(this, nameof(TimeZoneDisplay));
        }
    }

    /// <summary>
    /// These two settings are neither stored nor notified. They live only in this instance and
    /// start false.
    /// </summary>
    public bool ShowEmptyLineBelowHeader { get; set; }

    public bool FirstTime { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Adds notification helpers, the default of every setting, and value equality over the settings.
/// Subclasses supply the storage by overriding the properties.
/// </summary>
public abstract class InsertTimeSeriesOptionsBase : HistoryPreferences, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, propertyName);
    }

    /// <summary>
    /// Reports every property as changed in one call through the RaiseAllPropertiesChanged helper.
    /// </summary>
    protected void OnAllPropertiesChanged()
    {
        PropertyChanged.RaiseAllPropertiesChanged(this);
    }

    /// <summary>
    /// Bool constants written as default are false, so of the bool settings only IncludeAverage,
    /// ShowDates and ShowDescriptionsInHeader start true.
    /// </summary>
    public const QuotesDirection DefaultQuotesDirection = Layout.QuotesDirection.Instruments;
    public const ColumnDisplay DefaultColumnDisplay = ColumnDisplay.FieldsAndTimeStamps;
    public const TimeSeriesOrder DefaultOrder = TimeSeriesOrder.Asc;
    public const BlanksStrategy DefaultBlanksStrategy = BlanksStrategy.InsertBlankRows;
    public const bool DefaultIncludeAverage = true;
    public const bool DefaultIncludeStandardDeviation = default;
    public const bool DefaultIncludeMinimum = default;
    public const bool DefaultIncludeMaximum = default;
    public const bool DefaultUnitCurrencyAlwaysVisible = default;
    public const bool DefaultShowDates = true;
    public const bool DefaultShowSymbolNameInHeader = default;
    public const bool DefaultShowDescriptionsInHeader = true;
    public const bool DefaultShowEmptyLineBelowHeader = default;
    public const SymbolPrecision DefaultPrecision = SymbolPrecision.Normal;
    public const StaticDataBehavior DefaultStaticData = StaticDataBehavior.FreezeAsSnapshot;
    public const bool DefaultMarkStaticData = default;
    public const bool DefaultSkipWeekendsWhenAggregating = default;
    public const bool DefaultKeepExistingFormatting = default;
    public const TimeZoneDisplay DefaultTimeZoneDisplay = TimeZoneDisplay.InstrumentTime;
    public const bool DefaultFirstTime = default;
    public const bool DefaultSettleForClose = default;
    public const CloseAggregationMethod DefaultCloseAggregationMethod = CloseAggregationMethod.VwapCloseAggregationMethod;
    public const HighLowAggregationMethod DefaultHighLowAggregationMethod = HighLowAggregationMethod.MinMax;

    /// <summary>
    /// Objects of this hierarchy are compared setting by setting, whatever their concrete subclass;
    /// other objects go to the base class comparison.
    /// </summary>
    public override bool Equals(object? other) => other is InsertTimeSeriesOptionsBase typedOther
        ? Equals(typedOther)
        : base.Equals(other);

    /// <summary>
    /// Compares 21 settings in two tuple comparisons, the first with 16 and the second with the
    /// remaining 5, and all must match. Every setting the plain subclass stores appears in one of
    /// them.
    /// </summary>
    public bool Equals(InsertTimeSeriesOptionsBase other) =>
        (this.QuotesDirection, this.ColumnDisplay, this.Order, this.BlanksStrategy, this.IncludeAverage, this.IncludeStandardDeviation, this.MarkStaticData, this.UnitCurrencyAlwaysVisible, this.ShowDates, this.ShowSymbolNameInHeader, this.Precision, this.StaticData, this.SkipWeekendsWhenAggregating, this.FirstTime, this.TimeZoneDisplay, this.SettleForClose) ==
        (other.QuotesDirection, other.ColumnDisplay, other.Order, other.BlanksStrategy, other.IncludeAverage, other.IncludeStandardDeviation, other.MarkStaticData, other.UnitCurrencyAlwaysVisible, other.ShowDates, other.ShowSymbolNameInHeader, other.Precision, other.StaticData, other.SkipWeekendsWhenAggregating, other.FirstTime, other.TimeZoneDisplay, other.SettleForClose) &&
        (this.IncludeMinimum, this.IncludeMaximum, this.ShowDescriptionsInHeader, this.ShowEmptyLineBelowHeader, this.KeepExistingFormatting) ==
        (other.IncludeMinimum, other.IncludeMaximum, other.ShowDescriptionsInHeader, other.ShowEmptyLineBelowHeader, other.KeepExistingFormatting);

    /// <summary>
    /// Hashes only the 16 settings of the first group in Equals. Equal objects still share a hash;
    /// options that differ only in minimum, maximum, descriptions, empty line or formatting get the
    /// same hash but stay unequal.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCodeUtils.Combine(this.QuotesDirection.GetHashCode(), this.ColumnDisplay.GetHashCode(), this.Order.GetHashCode(), this.BlanksStrategy.GetHashCode(),
            this.IncludeAverage.GetHashCode(), this.IncludeStandardDeviation.GetHashCode(), this.MarkStaticData.GetHashCode(), this.UnitCurrencyAlwaysVisible.GetHashCode(),
            this.ShowDates.GetHashCode(), this.ShowSymbolNameInHeader.GetHashCode(), this.Precision.GetHashCode(), this.StaticData.GetHashCode(),
            this.SkipWeekendsWhenAggregating.GetHashCode(), this.FirstTime.GetHashCode(), this.TimeZoneDisplay.GetHashCode(), this.SettleForClose.GetHashCode());
    }
}

/// <summary>
/// In-memory implementation: nothing is persisted, and each instance starts from the base defaults.
/// </summary>
public class PlainInsertTimeSeriesOptions : InsertTimeSeriesOptionsBase
{
    private QuotesDirection _quotesDirection = DefaultQuotesDirection;
    private ColumnDisplay _columnDisplay = DefaultColumnDisplay;
    private TimeSeriesOrder _order = DefaultOrder;
    private BlanksStrategy _blanksStrategy = DefaultBlanksStrategy;
    private bool _includeAverage = DefaultIncludeAverage;
    private bool _includeStandardDeviation = DefaultIncludeStandardDeviation;
    private bool _includeMinimum = DefaultIncludeMinimum;
    private bool _includeMaximum = DefaultIncludeMaximum;
    private bool _unitCurrencyAlwaysVisible = DefaultUnitCurrencyAlwaysVisible;
    private bool _showDates = DefaultShowDates;
    private bool _showSymbolNameInHeader = DefaultShowSymbolNameInHeader;
    private bool _showDescriptionsInHeader = DefaultShowDescriptionsInHeader;
    private bool _showEmptyLineBelowHeader = DefaultShowEmptyLineBelowHeader;
    private SymbolPrecision _precision = DefaultPrecision;
    private StaticDataBehavior _staticData = DefaultStaticData;
    private bool _markStaticData = DefaultMarkStaticData;
    private bool _skipWeekendsWhenAggregating = DefaultSkipWeekendsWhenAggregating;
    private bool _keepExistingFormatting = DefaultKeepExistingFormatting;
    private TimeZoneDisplay _timeZoneDisplay = DefaultTimeZoneDisplay;
    private bool _settleForClose = DefaultSettleForClose;
    private bool _firstTime = DefaultFirstTime;

    public override QuotesDirection QuotesDirection
    {
        get => this._quotesDirection;
        set
        {
            // Assigning the current value returns here, so no PropertyChanged is raised for a
            // no-op; every setter below follows the same rule.
            if (this._quotesDirection == value)
            {
                return;
            }
            this._quotesDirection = value;
            OnPropertyChanged(nameof(this.QuotesDirection));
        }
    }

    public override ColumnDisplay ColumnDisplay
    {
        get => this._columnDisplay;
        set
        {
            if (this._columnDisplay == value)
            {
                return;
            }
            this._columnDisplay = value;
            OnPropertyChanged(nameof(this.ColumnDisplay));
        }
    }

    public override TimeSeriesOrder Order
    {
        get => this._order;
        set
        {
            if (this._order == value)
            {
                return;
            }
            this._order = value;
            OnPropertyChanged(nameof(this.Order));
        }
    }

    public override BlanksStrategy BlanksStrategy
    {
        get => this._blanksStrategy;
        set
        {
            if (this._blanksStrategy == value)
            {
                return;
            }
            this._blanksStrategy = value;
            OnPropertyChanged(nameof(this.BlanksStrategy));
        }
    }

    public override bool IncludeAverage
    {
        get => this._includeAverage;
        set
        {
            if (this._includeAverage == value)
            {
                return;
            }
            this._includeAverage = value;
            OnPropertyChanged(nameof(this.IncludeAverage));
        }
    }

    public override bool IncludeStandardDeviation
    {
        get => this._includeStandardDeviation;
        set
        {
            if (this._includeStandardDeviation == value)
            {
                return;
            }
            this._includeStandardDeviation = value;
            OnPropertyChanged(nameof(this.IncludeStandardDeviation));
        }
    }

    public override bool IncludeMinimum
    {
        get => this._includeMinimum;
        set
        {
            if (this._includeMinimum == value)
            {
                return;
            }
            this._includeMinimum = value;
            OnPropertyChanged(nameof(this.IncludeMinimum));
        }
    }

    public override bool IncludeMaximum
    {
        get => this._includeMaximum;
        set
        {
            if (this._includeMaximum == value)
            {
                return;
            }
            this._includeMaximum = value;
            OnPropertyChanged(nameof(this.IncludeMaximum));
        }
    }

    public override bool UnitCurrencyAlwaysVisible
    {
        get => this._unitCurrencyAlwaysVisible;
        set
        {
            if (this._unitCurrencyAlwaysVisible == value)
            {
                return;
            }
            this._unitCurrencyAlwaysVisible = value;
            OnPropertyChanged(nameof(this.UnitCurrencyAlwaysVisible));
        }
    }

    public override bool ShowDates
    {
        get => this._showDates;
        set
        {
            if (this._showDates == value)
            {
                return;
            }
            this._showDates = value;
            OnPropertyChanged(nameof(this.ShowDates));
        }
    }

    public override bool ShowSymbolNameInHeader
    {
        get => this._showSymbolNameInHeader;
        set
        {
            if (this._showSymbolNameInHeader == value)
            {
                return;
            }
            this._showSymbolNameInHeader = value;
            OnPropertyChanged(nameof(this.ShowSymbolNameInHeader));
        }
    }

    public override bool ShowDescriptionsInHeader
    {
        get => this._showDescriptionsInHeader;
        set
        {
            if (this._showDescriptionsInHeader == value)
            {
                return;
            }
            this._showDescriptionsInHeader = value;
            OnPropertyChanged(nameof(this.ShowDescriptionsInHeader));
        }
    }

    /// <summary>
    /// Notifies here, while the option-chain class keeps the same setting in an auto-property that
    /// never notifies.
    /// </summary>
    public override bool ShowEmptyLineBelowHeader
    {
        get => this._showEmptyLineBelowHeader;
        set
        {
            if (this._showEmptyLineBelowHeader == value)
            {
                return;
            }
            this._showEmptyLineBelowHeader = value;
            OnPropertyChanged(nameof(this.ShowEmptyLineBelowHeader));
        }
    }

    public override SymbolPrecision Precision
    {
        get => this._precision;
        set
        {
            if (this._precision == value)
            {
                return;
            }
            this._precision = value;
            OnPropertyChanged(nameof(this.Precision));
        }
    }

    /// <summary>
    /// Defaults to FreezeAsSnapshot; MarkStaticData is a separate flag, and both take part in
    /// equality and hashing.
    /// </summary>
    public override StaticDataBehavior StaticData
    {
        get => this._staticData;
        set
        {
            if (this._staticData == value)
            {
                return;
            }
            this._staticData = value;
            OnPropertyChanged(nameof(this.StaticData));
        }
    }

    public override bool MarkStaticData
    {
        get => this._markStaticData;
        set
        {
            if (this._markStaticData == value)
            {
                return;
            }
            this._markStaticData = value;
            OnPropertyChanged(nameof(this.MarkStaticData));
        }
    }

    public override bool SkipWeekendsWhenAggregating
    {
        get => this._skipWeekendsWhenAggregating;
        set
        {
            if (this._skipWeekendsWhenAggregating == value)
            {
                return;
            }
            this._skipWeekendsWhenAggregating = value;
            OnPropertyChanged(nameof(this.SkipWeekendsWhenAggregating));
        }
    }

    /// <summary>
    /// Compared in Equals but not hashed, so toggling only this setting changes equality without
    /// changing the hash.
    /// </summary>
    public override bool KeepExistingFormatting
    {
        get => this._keepExistingFormatting;
        set
        {
            if (this._keepExistingFormatting == value)
            {
                return;
            }
            this._keepExistingFormatting = value;
            OnPropertyChanged(nameof(this.KeepExistingFormatting));
        }
    }

    /// <summary>
    /// Defaults to InstrumentTime, the same fallback the option-chain class passes to its store.
    /// </summary>
    public override TimeZoneDisplay TimeZoneDisplay
    {
        get => this._timeZoneDisplay;
        set
        {
            if (this._timeZoneDisplay == value)
            {
                return;
            }
            this._timeZoneDisplay = value;
            OnPropertyChanged(nameof(this.TimeZoneDisplay));
        }
    }

    /// <summary>
    /// The base declares default close and high/low aggregation methods, but this class stores
    /// neither; only this flag and the weekend-skipping flag are kept for aggregation.
    /// </summary>
    public override bool SettleForClose
    {
        get => this._settleForClose;
        set
        {
            if (this._settleForClose == value)
            {
                return;
            }
            this._settleForClose = value;
            OnPropertyChanged(nameof(this.SettleForClose));
        }
    }

    /// <summary>
    /// Stored, notified and compared like any other setting. Two otherwise identical options
    /// differing only in this flag are unequal and, since it is hashed, usually hash differently.
    /// </summary>
    public override bool FirstTime
    {
        get => this._firstTime;
        set
        {
            if (this._firstTime == value)
            {
                return;
            }
            this._firstTime = value;
            OnPropertyChanged(nameof(this.FirstTime));
        }
    }
}
