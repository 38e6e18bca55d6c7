/*
 * A market symbol chosen for a history table, with its fields, precision and description.
 * ToSymbolData turns its field names, in order, into the selected fields of a SymbolData.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.Layout.Spec.Json;

namespace Storm.Layout.Spec
{
    public class HistorySymbol : MarketSymbol
    {
        public string Description { get; } = string.Empty;

        public HistorySymbol(string symbol, SymbolPrecision? precision, IEnumerable<HistoryField> fields, string description)
        {
            // A null symbol and an empty field list are both rejected, and a null description
            // becomes an empty string.
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));

            if (fields.IsEmpty())
                ExceptionHelpers.ThrowArgument("Missing fields.");

            Symbol = symbol;
            Precision = precision;
            // Stored as given, so a lazy sequence is enumerated again on each use, such as in
            // ToSymbolData and HistorySpec.MakeOptions.
            Fields = fields;
            Description = description ?? string.Empty;
        }

        public string Symbol { get; }

        [JsonConverter(typeof(PrecisionConverter))]
        public SymbolPrecision? Precision { get; }

        public IEnumerable<HistoryField> Fields { get; }

        public SymbolData ToSymbolData()
        {
            var builder = new SymbolDataBuilder
            {
                SelectedFields = Fields.Select(f => f.Name).ToList(),
                Symbol = Symbol
            };

            return new SymbolData(builder);
        }
    }
}
