using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// A symbol picked for a generic table. Once found, its table is read once on the curve date: its columns are the
    /// fields offered (the key column aside), with their types and the key's type, which the table's layout takes. A
    /// symbol read back from a sheet keeps what the sheet held.
    /// </summary>
    public class SelectedTableSymbol : SelectedSymbolBase, ISelectedTableSymbol
    {
        private readonly string _fieldSetId;
        private readonly IEnumerable<string> _descriptionMetadataFields;
        private readonly int? _valuePrecision;
        private IDictionary<string, Type> _types = new Dictionary<string, Type>();
        private Type _keyType;
        private SynchronizationStatus _status = SynchronizationStatus.Synchronizing;

        public SelectedTableSymbol(SymbolResolutionResult leaf, MarketConnection connection)
            : base(leaf, connection, InsertTimeSeriesOptionsBase.DefaultPrecision)
        {
            LoadTable();
        }

        /// <summary>
        /// A symbol read back from a table.
        /// </summary>
        public SelectedTableSymbol(MarketConnection connection, TableData.SymbolData symbolData)
            : base(connection.Resolve(symbolData.Symbol), connection, InsertTimeSeriesOptionsBase.DefaultPrecision)
        {
            _fieldSetId = symbolData.FieldSetId;
            _descriptionMetadataFields = symbolData.DescriptionMetadataFields;
            _valuePrecision = symbolData.ValuePrecision;
            _types = symbolData.Types ?? _types;
            _keyType = symbolData.KeyType;
            symbolData.Fields.Safe().Iter(SelectedFields.Add);
            CurveDate = symbolData.DateFrom;
            CurveDateTo = symbolData.DateTo;
            CurveVersion = symbolData.CurveVersion;
            Description = symbolData.Description;
            IncludeEmptyTenors = symbolData.IncludeEmptyTenors;
            LoadTable();
        }

        public ObservableCollection<string> AvailableFields { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> SelectedFields { get; } = new ObservableCollection<string>();

        public ICurveDate CurveDate { get; set; }

        public ICurveDate CurveDateTo { get; set; }

        public string CurveVersion { get; set; }

        public string Description { get; set; }

        public EmptyTenorsFilter? IncludeEmptyTenors { get; set; }

        public SynchronizationStatus Status
        {
            get => _status;
            private set
            {
                _status = value;
                OnPropertyChanged(WithSynchronizationStatusHelpers.StatusPropertyArgs);
            }
        }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The symbol as the table's layout writes it.
        /// </summary>
        public TableData.SymbolData AsTableSymbolData()
        {
            return new TableData.SymbolData(Leaf.Symbol, _fieldSetId, SelectedFields.ToList(), CurveDate, CurveDateTo, CurveVersion,
                Description, _descriptionMetadataFields, _types, _keyType, IncludeEmptyTenors)
            {
                ValuePrecision = _valuePrecision
            };
        }

        public override SymbolData AsSymbolData(in QueryContext queryContext)
        {
            var builder = GetBuilder();
            builder.CurveDate = CurveDate?.DateString;
            builder.CurveDateTo = CurveDateTo?.DateString;
            builder.CurveVersion = new CurveVersionLabel(CurveVersion);
            return new SymbolData(builder) { IncludeEmptyTenors = IncludeEmptyTenors };
        }

        private async void LoadTable()
        {
            try
            {
                await ResolutionResult.WaitAsync();
                if (ResolutionResult.IsValidSymbol != true)
                    throw new ArgumentException("Symbol not found.");

                var version = CurveVersion is null ? CurveVersionLabel.Final : new CurveVersionLabel(CurveVersion);
                using var table = Connection.AsFacet<LiveTableFacet>().GetTable(new SingleSymbolEntity(Leaf.Symbol),
                    (CurveDate as ExactDate)?.Date, version, false, IncludeEmptyTenors);
                await table.WaitAsync();

                var keyColumn = Storm.LiveTableExtensions.GetKeyColumn(table);
                var types = new Dictionary<string, Type>();
                for (int column = 0; column < table.Columns; column++)
                    types[table.GetColumnName(column)] = table.GetColumnType(column);
                _keyType = types[keyColumn];
                _types = types;
                types.Keys.Where(name => name != keyColumn).Iter(AvailableFields.Add);
                Status = SynchronizationStatus.Stable;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                Status = SynchronizationStatus.Error;
            }
        }
    }
}
