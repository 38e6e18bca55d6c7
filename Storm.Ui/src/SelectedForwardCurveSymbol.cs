using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// A futures root picked for a forward curve table: the field and value type of its curve, the curve dates from and
    /// to, and whether empty tenors are shown.
    /// </summary>
    public class SelectedForwardCurveSymbol : SelectedSymbolBase, ISelectedForwardCurveSymbol, WithSynchronizationStatus
    {
        private string _selectedField;
        private ForwardCurveValueType? _selectedValueType = ForwardCurveValueType.Price;
        private ICurveDate _curveDate = Today.Instance;
        private ICurveDate _curveDateTo;
        private EmptyTenorsFilter? _includeEmptyTenors;
        private CurveVersionLabel _selectedVersion = CurveVersionLabel.Final;

        public SelectedForwardCurveSymbol(SymbolResolutionResult root, MarketConnection connection)
            : base(root, connection, InsertTimeSeriesOptionsBase.DefaultPrecision)
        {
        }

        /// <summary>
        /// A curve read back from a table (or a converted workbook): its field, value type, empty tenors and dates.
        /// </summary>
        public SelectedForwardCurveSymbol(SymbolResolutionResult root, MarketConnection connection, SymbolData symbolData, ICurveDate curveDate, ICurveDate curveDateTo)
            : base(root, connection, symbolData, InsertTimeSeriesOptionsBase.DefaultPrecision)
        {
            _selectedField = symbolData.Field;
            _selectedValueType = symbolData.ValueType ?? _selectedValueType;
            _includeEmptyTenors = symbolData.IncludeEmptyTenors;
            _selectedVersion = symbolData.CurveVersion;
            _curveDate = curveDate ?? _curveDate;
            _curveDateTo = curveDateTo;
        }

        /// <summary>
        /// The curve's status is its root's resolution.
        /// </summary>
        public SynchronizationStatus Status => ResolutionResult.Status;

        public string ErrorMessage => ResolutionResult.ErrorMessage;

        public CurveVersionLabel SelectedVersion
        {
            get => _selectedVersion;
            set
            {
                if (Equals(value, _selectedVersion))
                    return;
                _selectedVersion = value;
                OnPropertyChanged(nameof(SelectedVersion));
            }
        }

        public string SelectedField
        {
            get => _selectedField;
            set
            {
                if (value == _selectedField)
                    return;
                _selectedField = value;
                OnPropertyChanged(nameof(SelectedField));
            }
        }

        public ForwardCurveValueType? SelectedValueType
        {
            get => _selectedValueType;
            set
            {
                if (value == _selectedValueType)
                    return;
                _selectedValueType = value;
                OnPropertyChanged(nameof(SelectedValueType));
            }
        }

        public ICurveDate CurveDate
        {
            get => _curveDate;
            set
            {
                if (ReferenceEquals(value, _curveDate))
                    return;
                _curveDate = value;
                OnPropertyChanged(nameof(CurveDate));
            }
        }

        public ICurveDate CurveDateTo
        {
            get => _curveDateTo;
            set
            {
                if (ReferenceEquals(value, _curveDateTo))
                    return;
                _curveDateTo = value;
                OnPropertyChanged(nameof(CurveDateTo));
            }
        }

        public EmptyTenorsFilter? IncludeEmptyTenors
        {
            get => _includeEmptyTenors;
            set
            {
                if (value == _includeEmptyTenors)
                    return;
                _includeEmptyTenors = value;
                OnPropertyChanged(nameof(IncludeEmptyTenors));
            }
        }

        /// <summary>
        /// Takes the field picked in the symbol's properties; false when there is none.
        /// </summary>
        public bool TrySelectField(FieldSpec field)
        {
            if (string.IsNullOrEmpty(field.Name))
                return false;
            SelectedField = field.Name;
            return true;
        }

        public override SymbolData AsSymbolData(in QueryContext queryContext)
        {
            var builder = GetBuilder();
            builder.Field = SelectedField;
            builder.ValueType = SelectedValueType;
            builder.CurveDate = CurveDate?.DateString;
            builder.CurveDateTo = CurveDateTo?.DateString;
            builder.CurveVersion = SelectedVersion;
            return new SymbolData(builder) { IncludeEmptyTenors = IncludeEmptyTenors };
        }
    }
}
