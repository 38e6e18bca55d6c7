/*
 * Renders a GvTableHeader formula for a symbol. The second argument is the given cell reference,
 * else the date as yyyy-MM-dd, else a null string, and the description comes last.
 */
using System;
using Ellevo.Data;
using QuadeRex;

namespace Storm.Layout
{
    public class GvTableHeaderFormula : WithValue
    {
        private readonly WithValue _symbol;
        private readonly DateTime? _onDate;
        private readonly string _description;
        private readonly string _cellReference;

        public GvTableHeaderFormula(WithValue symbol, DateTime? onDate, string cellReference, string description)
        {
            _symbol = symbol;
            _onDate = onDate;
            _description = description;
            _cellReference = cellReference;
        }

        public string Value
        {
            get
            {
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
