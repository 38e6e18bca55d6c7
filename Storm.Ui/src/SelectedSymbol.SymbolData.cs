using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using QuadeRex.Collections;
using Storm.Layout;

namespace Storm.Ui
{
    public partial class SelectedSymbol
    {
        /// <summary>
        /// The symbol as a history table writes it: its options, the fields selected for the query context and how each
        /// aggregates (<paramref name="defaultFieldAggregationMethod"/> where one is given, else the field's own), and the
        /// calendar.
        /// </summary>
        internal SymbolData MakeSymbolData(QueryContext queryContext, FieldAggregationMethod defaultFieldAggregationMethod, string calendar)
        {
            var fields = this.GetSelectedFieldsFor(queryContext).ToList();
            var builder = GetSymbolDataBuilder();
            builder.SelectedFields = fields.Select(f => f.Name).ToList();
            builder.FieldsAggregationMethods = fields
                .Select(f => new KeyValuePair<string, FieldAggregationMethod>(f.Key,
                    defaultFieldAggregationMethod != FieldAggregationMethod.Default ? defaultFieldAggregationMethod : f.AggregationMethod))
                .ToReadOnlyArray();
            builder.Calendar = calendar;
            return new SymbolData(builder);
        }
    }
}
