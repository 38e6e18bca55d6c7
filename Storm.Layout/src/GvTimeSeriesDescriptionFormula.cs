/*
 * Produces the text of a GvDescription spreadsheet formula that describes one time series column.
 * The arguments are held unchanged and assembled into a GenericFormula each time Value is read.
 */
using System;
using System.Collections.Generic;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm.Layout
{
    public class GvTimeSeriesDescriptionFormula : WithValue
    {
        private readonly WithValue _symbol;
        private readonly WithValue _field;
        private readonly GvDescriptionParts _config;
        private readonly int _ordinal;
        private readonly AggregationType _aggrType;
        private readonly IEnumerable<WithValue> _parameters;

        public const string Name = @"GvDescription";

        /// <summary>
        /// Symbol and field are required; the remaining arguments are stored as given.
        /// </summary>
        public GvTimeSeriesDescriptionFormula(WithValue symbol, WithValue field, GvDescriptionParts descriptionParts, int ordinal, AggregationType aggrType, IEnumerable<WithValue> parameters) {
            if (symbol == null) {
                ExceptionHelpers.ThrowArgumentNull(nameof(symbol));
            }
            if (field == null) {
                ExceptionHelpers.ThrowArgumentNull(nameof(field));
            }

            _symbol = symbol;
            _field = field;
            _config = descriptionParts;
            _ordinal = ordinal;
            _aggrType = aggrType;
            _parameters = parameters;
        }

        /// <inheritdoc />
        public string Value {
            get {
                // The argument order is fixed: symbol, field, lowercased aggregation type name,
                // the description parts as an integer, the ordinal, then any extra parameters.
                var f = new GenericFormula(Name);
                f.Add(_symbol);
                f.Add(_field);
                f.Add(StringValue.From(_aggrType.ToString().ToLower()));
                f.Add(StringValue.From(((int) _config).ToString()));
                f.Add(StringValue.From(_ordinal.ToString()));
                f.AddRange(_parameters);

                return f.Value;
            }
        }
    }
}
