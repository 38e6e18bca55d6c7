/*
 * Base for forward-curve time series that load their fields asynchronously from a field set and
 * then let a subclass run the data query. Start waits until the field set resolves. A synchronized
 * set is analysed into a field collection, a key field, an optional curve-effective-date index and
 * an optional computed midpoint, and these are handed to the subclass hooks before the query
 * starts. An error status is stored in a shared status stub, whose property changes are forwarded
 * as this object's PropertyChanged. Subclasses supply the timeline, react when the detected
 * aggregation changes, and use From/GetIterator to read their bar lists through the loaded fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix;

internal abstract partial class DynamicForwardCurveTimeSeriesBase : RefCountedImpl, WithFieldSetId, WithSymbolField, WithEffectiveCurveDate
{
	private const string __traceCategory = "DynamicForwardCurveTimeSeriesBase";
	
	private readonly SynchronizationStatusStub _generalStatus;
	/// <summary>
	/// Field key, after the "gv." prefix is stripped, that marks the curve effective date column.
	/// </summary>
	protected const string __curveEffectiveDateKey = "curveeffectivedate";

	/// <summary>
	/// Holds -1 until OnFieldsLoaded finds a field with the curve-effective-date key.
	/// </summary>
	protected int _curveEffectiveDateIndex = -1;
	
    public DynamicForwardCurveTimeSeriesBase(AsyncServerConnection asyncConnection,
	    SymbolEntity symbolEntity, CurveOptions curveOptions,
        FieldSet fieldSet, Action? releasedCallback, ReleasingCallback? releasingCallback)
	    : base(releasedCallback, releasingCallback)
    {
	    AsyncConnection = asyncConnection ?? throw new ArgumentNullException(nameof(asyncConnection));
	    // A clone is stored, so later changes to the caller's entity do not reach this instance.
	    SymbolEntity = (symbolEntity ?? throw new ArgumentNullException(nameof(symbolEntity))).Clone();
	    CurveOptions = curveOptions ?? throw new ArgumentNullException(nameof(curveOptions));
        _fieldSet = fieldSet ?? throw new ArgumentNullException(nameof(fieldSet));
        _fieldSetId = _fieldSet.Id;
        // _detectedAggregation has its initial value of Daily here, because field initializers run
        // before the constructor body.
        TimeLine = CreateTimeLineOverride(_detectedAggregation);

        // Starts as Synchronizing until loading the fields or running the query sets another
        // status.
        _generalStatus = new SynchronizationStatusStub(SynchronizationStatus.Synchronizing);
        _generalStatus.PropertyChanged += OnStatusPropertyChanged;
    }

	protected AsyncServerConnection AsyncConnection { get; }
	
    protected SymbolEntity SymbolEntity { get; }

    protected CurveOptions CurveOptions { get; }
    
    public SynchronizationStatus Status => _generalStatus.Status;

    public DateTime? CurveEffectiveDate { get; protected set; }
	
    public string? ErrorMessage => _generalStatus.ErrorMessage;

    /// <summary>
    /// Can only go from false to true, and OnInitialized runs once, on that transition.
    /// </summary>
    public bool IsInitialized
    {
	    get => _isInitialized;
	    protected set
	    {
		    if (!_isInitialized && value)
		    {
			    _isInitialized = true;
			    OnInitialized();
		    }
	    }
    }

    private FieldSet? _fieldSet;
    private FieldSetId _fieldSetId;

    FieldSetId WithFieldSetId.Id => _fieldSetId;

    public Field? DefaultField => _fields?.DefaultField;

    /// <summary>
    /// MidPoint is listed only when this class computes it from the min and max fields.
    /// </summary>
    public IEnumerable<Field> AvailableFields
    {
        get
        {
            if (_fields == null || _fields.Count <= 0)
            {
                return EmptyEnumerable<Field>.Instance;
            }
            else if (_midPointCalc != null)
            {
                return _fields.Append(SpecialFields.MidPoint);
            }
            else
            {
                return _fields;
            }
        }
    }

    public TimeLine TimeLine { get; }

    private FieldsCollection? _fields;
    private string? _keyField;
    private Func<FieldValues, double?>? _midPointCalc;
    private bool _isInitialized = false;

    private AggregationType _detectedAggregation = AggregationType.Daily;
    /// <summary>
    /// Setting a different value calls the subclass hook with the old and new values; setting the
    /// same value does nothing.
    /// </summary>
    protected AggregationType DetectedAggregation
    {
	    get => _detectedAggregation;
	    set
	    {
		    if (value != _detectedAggregation)
		    {
			    var oldValue = _detectedAggregation;
			    _detectedAggregation = value;
			    OnDetectedAggregationChanged(oldValue, _detectedAggregation);
		    }
	    }
    }
    protected abstract TimeLine CreateTimeLineOverride(AggregationType defaultAggregationType);
    protected abstract void OnDetectedAggregationChanged(AggregationType oldValue, AggregationType newValue);

    public Field<string>? SymbolField { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Must be called by the subclass; fields load only after this, and nothing is done if the
    /// object was released meanwhile.
    /// </summary>
    protected void Start()
    {
	    StatusResolver<FieldSet>? fieldsResolver = null;
	    fieldsResolver = ResolverHelper.OnResolved(_fieldSet, () =>
	    {
		    if (IsReleased) return;

		    // fieldsResolver is still null if the callback runs before OnResolved returns, hence
		    // the null-conditional.
		    fieldsResolver?.Dispose();
		    _fieldSetId = _fieldSet.Id;

		    // Statuses other than Synchronized and Error are ignored, so the callback may run
		    // again later; in both handled cases the field set is disposed even if the handler
		    // throws.
		    switch (_fieldSet.Status)
		    {
			    case SynchronizationStatus.Synchronized:
				    try
				    {
					    OnFieldsLoaded(_fieldSet);
				    }
				    finally
				    {
					    _fieldSet.Dispose();
					    _fieldSet = null;
				    }

				    break;
			    case SynchronizationStatus.Error:
				    try
				    {
					    OnFieldsError(_fieldSet.ErrorMessage);
				    }
				    finally
				    {
					    _fieldSet.Dispose();
					    _fieldSet = null;
				    }

				    break;
		    }
	    });
    }

    private void OnFieldsError(string? errorMessage)
    {
	    _generalStatus.SetError(errorMessage);
    }

    /// <summary>
    /// An invalid set only records an error and stops, so the subclass hooks and the query never
    /// run.
    /// </summary>
    private void OnFieldsLoaded(FieldSet fieldSet)
    {
        var analysis = new FieldSetAnalyzer(fieldSet, AggregationType.Eod);
        if (!analysis.IsValidStableSet)
        {
	        _generalStatus.SetError(analysis.ErrorMessage ?? $"Invalid data set configuration for {fieldSet?.Id.ToString() ?? "unknown"}.");
	        return;
        }
	    
        _curveEffectiveDateIndex = -1;
        // Falls back to the display-date key when the analysis finds no key spec.
        _keyField = (analysis.KeySpec ?? DefaultFieldSpecs.DisplayDate).Key;
        _fields = new FieldsCollection(fieldSet.Id, analysis.AvailableFieldSpecs, AggregationType.Eod, analysis.PrimarySpec?.Key);
        SymbolField = FindSymbolField(_fields);
        
        foreach (var field in analysis.AvailableFieldSpecs)
        {
	        var fieldKey = AsyncQueryHelpers.StripGvPrefix(field.Key);
	        if (fieldKey == __curveEffectiveDateKey &&
	            _fields.TryGetValue(field.Name, out var fieldInfo))
	        {
		        _curveEffectiveDateIndex = fieldInfo.Index;
	        }
        }

    	// If there is midpoint available, no need to calculate it ourselves
		if (!analysis.HasMidPoint && analysis.MinSpec != null && analysis.MaxSpec != null)
        {
            if (_fields.TryGetValue(analysis.MinSpec.Value.Name, out var minInfo) &&
                _fields.TryGetValue(analysis.MaxSpec.Value.Name, out var maxInfo))
            {
                var minFieldIndex = minInfo.Index;
                var maxFieldIndex = maxInfo.Index;
                // With min 10 and max 14 this returns 12; if either value is null the sum is null
                // and so is the result.
                _midPointCalc = fieldValues =>
                {
                    var min = fieldValues.Get<double?>(minFieldIndex);
                    var max = fieldValues.Get<double?>(maxFieldIndex);
                    double divider = 2;

                    var average = min + max;
                    return average == null ? (double?)null : average.Value / divider;
                };
            }
        }
        
        // The subclass gets the fields before the status goes back to Synchronizing and the query
        // starts.
        OnFieldsChanged(_fields, _keyField, _midPointCalc);

        _generalStatus.SetSynchronizing();
        OnQueryInitiated(_fields, _keyField);
    }

    private void OnStatusPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }

    protected abstract void OnFieldsChanged(FieldsCollection fields, string keyField,
        Func<FieldValues, double?>? midPointCalc);

    protected abstract void OnQueryInitiated(FieldsCollection fields, string keyField);

    /// <summary>
    /// Assumes OnFieldsLoaded has already set _fields and _keyField.
    /// </summary>
    protected void InitiateQuery()
    {
	    OnQueryInitiated(_fields!, _keyField!);
    }

    protected void UpdateStatus(SynchronizationStatus status, string? errorMessage = null)
    {
        _generalStatus.Set(status, errorMessage);
    }

    /// <summary>
    /// Changes the status without raising PropertyChanged, so a later
    /// NotifyAllPropertiesChangedChanged can announce it.
    /// </summary>
    protected void UpdateStatusNoNotify(SynchronizationStatus status, string? errorMessage = null)
    {
	    _generalStatus.SetNoNotify(status, errorMessage);
    }

    protected void NotifyAllPropertiesChangedChanged()
    {
        PropertyChanged?.RaiseAllPropertiesChanged(this);
    }

    /// <summary>
    /// Drops the field set in case it had not resolved before release, and clears all subscribers.
    /// </summary>
    protected override void OnReleased()
    {
        base.OnReleased();

        _fieldSet?.Dispose();
        _fieldSet = null;
        PropertyChanged = null;
    }

    protected abstract void OnInitialized();

    private static readonly Func<DateTime, DateTime> __justDateDelegate = JustDate;
    /// <summary>
    /// Instant and intraday bars are searched by exact time and all others by date only.
    /// </summary>
    protected Iterator<FieldReader> From(DateTime dt, IList<FieldValues> bars)
    {
        if (_fields == null || bars == null)
        {
            return EmptyIterator<FieldReader>.Instance;
        }

        var index = _detectedAggregation is AggregationType.Instant or AggregationType.Intraday
	        ? bars.BinarySearch(bar => bar.Time!.Value.CompareTo(dt))
	        : bars.BinarySearch(bar => bar.Time!.Value.Date.CompareTo(dt.Date));

        // A negative result is treated as the complement of the insertion point and mapped to the
        // bar just before it; -1 (dt before the first bar) is left as is, which starts the
        // iterator before the first bar.
        if (index < -1)
        {
            index = ~index - 1;
        }

        // For non-intraday data, the date filter makes the iterator report only the date part of
        // each bar time.
        return new FieldValuesIteratorWithMidPoint(_fields, bars, index, _midPointCalc, GetDateFilter(_detectedAggregation));
    }

    protected Iterator<FieldReader> GetIterator(IList<FieldValues> bars)
    {
	    if (_fields == null || bars == null)
	    {
		    return EmptyIterator<FieldReader>.Instance;
	    }
	    
	    return new FieldValuesIteratorWithMidPoint(_fields, bars, -1, _midPointCalc, GetDateFilter(_detectedAggregation));
    }
    
    /// <summary>
    /// Each spec's key is sent with a "gv." prefix; keys that already start with it, in any case,
    /// are not prefixed again.
    /// </summary>
    protected static IEnumerable<CustomField> GetQueryFields(FieldsCollection availableFields)
    {
	    foreach (var fieldSpec in availableFields.Specs)
	    {
		    yield return new CustomField(EnsurePrefix(fieldSpec.Key, "gv."),
			    FieldSpecHelper.GetCustomFieldType(in fieldSpec));
	    }
    }
    
    private static string EnsurePrefix(string str, string prefix)
    {
	    if (str.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return str;
	    return prefix + str;
    }
    
    private static DateTime JustDate(DateTime dateTime)
    {
	    return dateTime.Date;
    }

    private static Func<DateTime, DateTime>? GetDateFilter(AggregationType detectedAggregation)
    {
	    return detectedAggregation switch
	    {
		    AggregationType.Instant or AggregationType.Intraday => null,
		    _ => __justDateDelegate
	    };
    }
}
