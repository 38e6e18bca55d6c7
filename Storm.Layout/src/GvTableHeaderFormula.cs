/*
 * Renders a GvTableHeader formula for a symbol. The second argument is the given cell reference,
 * else the date as yyyy-MM-dd, else a null string, and the description comes last.
 * A generic table's column header takes the table date (with its curve version), then a
 * GvTableSubheader of the description, curve version and ordinal, then a GvTableMetadata per
 * metadata field: the parts the formula parser reads back.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Collections;

namespace Storm.Layout
{
    public class GvTableHeaderFormula : WithValue
    {
        private readonly WithValue _symbol;
        private readonly DateTime? _onDate;
        private readonly string _description;
        private readonly string _cellReference;
        private readonly bool _isTableColumn;
        private readonly WithValue _ordinal;
        private readonly ICurveDate _curveDate;
        private readonly string _curveVersion;
        private readonly WithValue _descriptionValue;
        private readonly ReadOnlyArray<string> _metadataFields;
        private readonly EmptyTenorsFilter? _filter;

        public GvTableHeaderFormula(WithValue symbol, DateTime? onDate, string cellReference, string description)
        {
            _symbol = symbol;
            _onDate = onDate;
            _description = description;
            _cellReference = cellReference;
        }

        public GvTableHeaderFormula(WithValue symbol, WithValue ordinal, ICurveDate onDate, string curveVersion, WithValue description, ReadOnlyArray<string> metadataFields, EmptyTenorsFilter? filter)
        {
            _isTableColumn = true;
            _symbol = symbol;
            _ordinal = ordinal;
            _curveDate = onDate;
            _curveVersion = curveVersion;
            _descriptionValue = description;
            _metadataFields = metadataFields;
            _filter = filter;
        }

        /// <summary>
        /// The date argument of a table's formulas: the table date, or GvCurveDateVersion(date, version) when a
        /// curve version is given.
        /// </summary>
        public static WithValue GenerateGvCurveDateFormula(WithValue tableDate, StringValue curveVersion)
        {
            if (string.IsNullOrEmpty(curveVersion?.Value?.Trim('"')))
                return tableDate;
            var formula = new GenericFormula("GvCurveDateVersion");
            formula.Add(tableDate);
            formula.Add(curveVersion);
            return formula;
        }

        private string TableColumnValue
        {
            get
            {
                var tableDate = CurveDateUtils.ToTableDate(_curveDate);
                var formula = new GenericFormula("GvTableHeader");
                formula.Add(_symbol);
                formula.Add(GenerateGvCurveDateFormula(tableDate, StringValue.From(_curveVersion)));
                var subheader = new GenericFormula("GvTableSubheader");
                subheader.Add(_descriptionValue);
                subheader.Add(StringValue.From(_curveVersion) ?? StringValue.NoValue);
                subheader.Add(_ordinal);
                formula.Add(subheader);
                WithValue filter = _filter == null ? StringValue.NoValue : new PrimitiveValue<int>((int)_filter.Value);
                foreach (var metadataField in _metadataFields)
                {
                    var metadata = new GenericFormula("GvTableMetadata");
                    metadata.Add(_symbol);
                    metadata.Add(StringValue.From(metadataField));
                    metadata.Add(tableDate);
                    metadata.Add(new PrimitiveValue<string>("TRUE"));
                    metadata.Add(filter);
                    formula.Add(metadata);
                }
                return formula.Value;
            }
        }

        public string Value
        {
            get
            {
                if (_isTableColumn)
                    return TableColumnValue;
                var formula = new GenericFormula("GvTableHeader");
                formula.Add(_symbol);
                // A cell reference takes precedence over a date and is added as a raw value, not
                // as a quoted string.
                if (_cellReference != null)
                {
                    formula.Add(new PrimitiveValue<string>(_cellReference));
                }
                else if (_onDate.HasValue)
                {
                    var date = _onDate.Value.ToString("yyyy-MM-dd");
                    formula.Add(new StringValue(date));
                }
                else
                {
                    // Keeps the argument slot so the description stays third.
                    formula.Add(new StringValue(null));
                }
                formula.Add(StringValue.From(_description));
                return formula.Value;
            }
        }
    }
}
