/*
 * Holds the curve-query choices for one resolved symbol (field, date and value type) and turns
 * them into SymbolData. Each constructor merges a local field-loading status with the base
 * precision and units components into one combined status and re-raises its changes as Status. It
 * then starts InitFields, which waits for the symbol to resolve, loads the symbol's field set,
 * keeps the usable fields and picks a selected field. AsSymbolData later reads whatever is
 * selected at that moment.
 */
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Layout;
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;


namespace Storm.Ui
{
    public class SelectedMatrixSymbol : SelectedSymbolBase, ISelectedMatrixSymbol, WithSynchronizationStatus
    {
        public SelectedMatrixSymbol(SymbolResolutionResult leaf, MarketConnection connection)
            : base(leaf, connection, precision: SymbolPrecision.DailyAndIntraday)
        {
            // _fieldInitStatus is set by a field initializer, which runs before any constructor
            // body, so it already exists when the combined status is built here.
            _combinedStatus = new CombinedSynchronizationStatus(new WithSynchronizationStatus[] { _fieldInitStatus, PrecisionComponent, UnitsComponent });
            _combinedStatus.PropertyChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(Status));
            };
            // A new selection starts as Price with no date, so SelectedForDate falls back to today
            // until a date is chosen.
            SelectedValueType = Ellevo.Data.ForwardCurveValueType.Price;
            // A null connection, or one without a FieldSetFacet, throws here, before any field
            // loading starts.
            var fieldSetFacet = connection?.AsFacet<FieldSetFacet>()
                     ?? throw new NotSupportedException("Data-source must support FieldSetFacet.");

            // InitFields is async void, so the constructor returns before fields load; progress
            // and failures show only through Status, ErrorMessage and property-change events.
            InitFields(leaf, fieldSetFacet);
        }

        public SelectedMatrixSymbol(SymbolResolutionResult leaf, MarketConnection connection, SymbolData symbolData)
            : base(leaf, connection, symbolData, precision: SymbolPrecision.DailyAndIntraday)
        {
            _combinedStatus = new CombinedSynchronizationStatus(new WithSynchronizationStatus[] { _fieldInitStatus, PrecisionComponent, UnitsComponent });
            _combinedStatus.PropertyChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(Status));
            };

            // Saved selections are restored directly, and the saved field name is passed on so it
            // can be reselected once the field set arrives.
            SelectedDate = symbolData.ForDate;
            SelectedValueType = symbolData.ValueType;

            var fieldSetFacet = connection?.AsFacet<FieldSetFacet>()
                     ?? throw new NotSupportedException("Data-source must support FieldSetFacet.");

            InitFields(leaf, fieldSetFacet, symbolData.Field);
        }

        private readonly SynchronizationStatusStub _fieldInitStatus = new(SynchronizationStatus.Stable);
        private readonly CombinedSynchronizationStatus _combinedStatus;

        /// <summary>
        /// Status moves to Synchronizing, then to Error if resolution fails, the symbol is invalid
        /// or the field set fails, and otherwise to Stable. Only
        /// SynchronizationStatusErrorException is caught.
        /// </summary>
        private async void InitFields(SymbolResolutionResult leaf, FieldSetFacet fieldSetFacet, string? selectedFieldName = null)
        {
            _fieldInitStatus.SetSynchronizing();

            try
            {
                await leaf.WaitAsync();
            }
            catch (SynchronizationStatusErrorException ex)
            {
                _fieldInitStatus.SetError($"Failed to resolve symbol, reason: {ex.Message}.");
                return;
            }

            // Any value other than true is reported as symbol not found.
            if (leaf.IsValidSymbol != true)
            {
                _fieldInitStatus.SetError($"Symbol not found.");
                return;
            }

            var fieldSetKey = leaf.GetFieldSetKey();
            var fieldSet = fieldSetFacet.GetFieldSet(fieldSetKey);

            try
            {
                _fieldInitStatus.SetSynchronizing();
                await fieldSet.WaitAsync();
            }
            catch (SynchronizationStatusErrorException ex)
            {
                _fieldInitStatus.SetError($"Failed to retrieve available fields, reason: {ex.Message}");
                return;
            }

            _fieldInitStatus.SetStable();

            FieldSetId = fieldSet.Id;

            // Only numeric fields that support curve queries are kept, and historic-key fields are
            // dropped.
            var fields = fieldSet.Fields.WhereByRef<FieldSpec>(static (in FieldSpec spec) =>
                spec.IsSupportedFor(QueryContexts.Curve)
                    && spec.IsNumeric()
                    && spec.Role != FieldRole.HistoricKey
            );

            // The filtered fields are copied into an observable collection and exposed read-only.
            Fields = new(new(fields));

            OnPropertyChanged(nameof(Fields));

            // The saved name wins if it is present, then the first curve-primary field, then the
            // first field. With no saved name and no primary field, the first filtered field is
            // chosen.
            SelectedFieldSpec =
                fields is null
                    ? null
                    : fields.FindField(selectedFieldName)
                        ?? fields.FirstOrNull(static s => s.IsPrimaryFor(QueryContexts.Curve))
                        ?? fields.FirstOrNull();
        }

        public FieldSetId FieldSetId { get; private set; }

        public ReadOnlyObservableCollection<FieldSpec>? Fields { get; private set; }

        public SynchronizationStatus Status => _combinedStatus.Status;

        public string? ErrorMessage => _combinedStatus.ErrorMessage;

        private FieldSpec? _selectedFieldSpec;
        public FieldSpec? SelectedFieldSpec
        {
            get => _selectedFieldSpec;
            set
            {
                // Both names are raised because SelectedField is derived from SelectedFieldSpec.
                if (value != _selectedFieldSpec)
                {
                    _selectedFieldSpec = value;
                    OnPropertyChanged(nameof(SelectedFieldSpec));
                    OnPropertyChanged(nameof(SelectedField));
                }
            }
        }

        public string? SelectedField
        {
            get => SelectedFieldSpec?.Name;
            set
            {
                // The lookup goes through Fields, so a name that is not in the list, or one set
                // before Fields has loaded, clears the selection.
                if (!string.Equals(value, _selectedFieldSpec?.Name))
                {
                    SelectedFieldSpec = Fields?.FindField(value);
                }
            }
        }

        /// <summary>
        /// A chosen date is wrapped as-is, and no date means today.
        /// </summary>
        public QuadeRex.Date SelectedForDate => SelectedDate is { } date ? new QuadeRex.Date(date) : QuadeRex.Date.Today;

        private DateTime? _selectedDate;
        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set
            {
                if (value != _selectedDate)
                {
                    _selectedDate = value;
                    OnPropertyChanged(nameof(SelectedDate));
                }
            }
        }

        private ForwardCurveValueType? _selectedValueType;
        public ForwardCurveValueType? SelectedValueType
        {
            get => _selectedValueType;
            set
            {
                if (value != _selectedValueType)
                {
                    _selectedValueType = value;
                    OnPropertyChanged(nameof(SelectedValueType));
                }
            }
        }

        //hack to get the column-occurance-json to work
        public string CurveDate
        {
            // Always gives a slash-separated date in the invariant culture, whatever the locale,
            // and the setter ignores any value assigned to it.
            get => SelectedForDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            set { }
        }

        /// <summary>
        /// Starts from the base builder and then writes the current field, date and value type,
        /// with the date already resolved to today when none is chosen.
        /// </summary>
        public override SymbolData AsSymbolData(in QueryContext queryContext)
        {
            var builder = GetBuilder();
            builder.Field = SelectedField;
            builder.ForDate = SelectedForDate.AsDateTime;
            builder.ValueType = SelectedValueType;
            return new SymbolData(builder);
        }
    }
}
