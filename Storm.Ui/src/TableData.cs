/*
 * Describes a multi-symbol table and the settings kept with it. TableData stores the symbols, key
 * field and keys, and derives a MarkerData record from them. Its row count is the number of keys,
 * and its column count sums each symbol's fields times its dates. It also carries the direction,
 * refresh, blank, weekend and tenor options, plus the first symbol's start date as text.
 * MarkerData's fields are marked Saveable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public class TableData
    {
        public TableData(IEnumerable<SymbolData> symbols, string keyField, IEnumerable<object> keys, QuotesDirection quotesDirection, bool includeInRefresh, bool keepExistingFormatting, BlanksStrategy blanksStrategy, bool skipWeekends, TableKeySelectionStrategy tenorSelectionStrategy = TableKeySelectionStrategy.None, ICurveDate? date = null)
        {
            Symbols = symbols;
            KeyField = keyField;
            Keys = keys;

            // symbols is enumerated several times here and stored as given, so a lazy sequence
            // must yield the same items on every pass.
            var keysCount = keys.Count();
            var columnsCount = CountColumns(symbols, skipWeekends);

            // Each symbol contributes its field count times its date count; 3 fields over 5 dates
            // give 15 columns. A null DateFrom counts as one date, and null Fields count as zero.
            static int CountColumns(IEnumerable<SymbolData> symbols, bool skipWeekends)
            {
                var columnCount = 0;
                foreach (var symbol in symbols)
                {
                    var fieldsCount = symbol.DateFrom?.GetDatesTo(symbol.DateTo, skipWeekends).Count() ?? 1;
                    columnCount += (symbol.Fields?.Count() ?? 0) * fieldsCount;
                }
                return columnCount;
            }

            // Only the first symbol's start date sets OnDate: an exact date is used directly and a
            // cell-reference date supplies its Date if it has one. Any other date kind, or no
            // symbols, leaves OnDate null.
            var day = (symbols.FirstOrDefault()?.DateFrom as ExactDate)?.Date;
            var cellReferenceDate = symbols.FirstOrDefault()?.DateFrom as CellReferenceDate;
            string? dateFromString = null;

            if (day != null)
            {
                // A fixed pattern with two-digit month, two-digit day and four-digit year, joined
                // by hyphens.
                dateFromString = day.Value.ToString("MM-dd-yyyy");
            }
            else if (cellReferenceDate != null)
            {
                dateFromString = cellReferenceDate.Date?.ToString("MM-dd-yyyy");
            }

            MarkerData = new MarkerData
            {
                NumberOfColumns = columnsCount,
                NumberOfRows = keysCount,
                QuotesDirection = quotesDirection,
                IncludeInRefresh = includeInRefresh,
                BlanksStrategy = blanksStrategy,
                KeepExistingFormatting = keepExistingFormatting,
                SkipWeekends = skipWeekends,
                TenorSelectionStrategy = tenorSelectionStrategy,
                OnDate = dateFromString
            };

            // KeyType comes from the first symbol only and is null when there are no symbols.
            KeyType = symbols.FirstOrDefault()?.KeyType;
        }

        public IEnumerable<SymbolData> Symbols { get; }
        public string KeyField { get; }
        public IEnumerable<object> Keys { get; }
        public Type? KeyType { get; }
        public MarkerData MarkerData { get; }

        public class SymbolData
        {
            public SymbolData(
                string symbol,
                string fieldSetId,
                IEnumerable<string> fields,
                ICurveDate dateFrom,
                ICurveDate dateTo,
                string curveVersion,
                string description,
                IEnumerable<string?>? descriptionMetadataFields,
                IDictionary<string, Type> types,
                Type keyType,
                EmptyTenorsFilter? includeEmptyTenors)
            {
                Symbol = symbol;
                FieldSetId = fieldSetId;
                Fields = fields;
                DateFrom = dateFrom;
                DateTo = dateTo;
                CurveVersion = curveVersion;
                Description = description;
                // A null list becomes the shared empty array; otherwise the list is converted to a
                // read-only array.
                DescriptionMetadataFields = descriptionMetadataFields == null
                    ? EmptyReadOnlyArray<string>.Instance
                    : descriptionMetadataFields!.ToReadOnlyArray();
                Types = types;
                KeyType = keyType;
                IncludeEmptyTenors = includeEmptyTenors;
            }

            public string Symbol { get; }
            public string FieldSetId { get; }
            public IEnumerable<string> Fields { get; }
            public ICurveDate DateFrom { get; }
            public ICurveDate DateTo { get; }
            public string CurveVersion { get; }
            public string Description { get; }
            public ReadOnlyArray<string?> DescriptionMetadataFields { get; }
            public IDictionary<string, Type> Types { get; }
            public Type KeyType { get; }
            public EmptyTenorsFilter? IncludeEmptyTenors { get; }

            /// <summary>
            /// Init-only, so it can be set only in an object initializer alongside the constructor.
            /// </summary>
            public int? ValuePrecision { get; init; }
        }
    }

    public class MarkerData
    {
        [Saveable]
        public int NumberOfRows;

        [Saveable]
        public int NumberOfColumns;

        [Saveable]
        public bool IncludeInRefresh;

        [Saveable]
        public bool KeepExistingFormatting;

        [Saveable]
        public BlanksStrategy BlanksStrategy;

        [Saveable]
        public bool SkipWeekends;

        [Saveable]
        public TableKeySelectionStrategy TenorSelectionStrategy;

        [Saveable]
        public string? OnDate;

        /// <summary>
        /// This is the only field with a non-default starting value: a new MarkerData is vertical
        /// unless it is assigned otherwise.
        /// </summary>
        [Saveable]
        public QuotesDirection QuotesDirection = QuotesDirection.Vertical;
    }
}
