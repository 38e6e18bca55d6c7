/*
 * Lays out a curve table as a list of Excel ranges anchored at one cell. The layout has a marker
 * cell with the serialized settings, a description row, a field-name row, a key column, and one
 * data column per symbol, date and field. The constructor expands the table data into a flat
 * column list once. RangesFor then builds every range from that list and from a second walk over
 * the symbols; both walks visit symbols, dates and fields in the same order, so data column i
 * lines up with field-name cell i. Each data cell holds a GvTableIndex formula with relative
 * references back to its key, key-field and field-name cells, and for horizontal quotes every
 * range is transposed about the anchor.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.Layout;
using Storm.Layout.ExcelFormulas;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Storm.Layout.ExcelFormulas.Formula;
using Date = QuadeRex.Date;

namespace Storm.Ui
{
    public class TableLayoutManager : LayoutManager
    {
        private readonly TableData _tableData;
        /// <summary>
        /// Describes one data column. Ordinal counts symbols, not columns, so every date and field
        /// column produced from one symbol shares the same ordinal.
        /// </summary>
        private record TableColumnData(string Symbol, int Ordinal, ICurveDate OnDate, string CurveVersion, string Description, ReadOnlyArray<string> DescriptionMetadataFields, IDictionary<string, Type> Types, EmptyTenorsFilter? Filter, int? ValuePrecision, string Field);
        /// <summary>
        /// Built once in the constructor and read by InsertDescriptions and InsertData; index i
        /// must match cell i of the field-name row built by InsertColumns.
        /// </summary>
        private TableColumnData[] _columns;
        private FormatMaker _formatMaker;

        public TableLayoutManager(
            global::Microsoft.Office.Interop.Excel.Range cell,
            TableData tableData) : base()
        {
            _tableData = tableData;
            // ToArray runs the lazy iterator once, so both later passes see the same columns in
            // the same order.
            _columns = GetTableColumns().ToArray();
            var preferences = new SimpleHistoryPreferences();
            _formatMaker = new FormatMaker(preferences);
        }

        public IEnumerable<IRange> RangesFor(Point cell)
        {
            // The key field name sits at offset (1, 0), beside the field-name row at (1, 1) and
            // above the keys at (2, 0).
            var keyField = new Cell((WithValue)StringValue.From(_tableData.KeyField));

            var columns = InsertKeys(cell);
            var row = InsertColumns(cell);
            var marker = InsertMarker(cell);
            var descriptions = InsertDescriptions(cell);
            var fields = new Row(1)
            {
                keyField
            }.WithPosition(cell.Offset(1, 0))
             .WithFormat(f => f.Bold = true);

            // The data ranges come after the five header ranges. InsertData receives the key-field
            // row as its keyField argument, the key column as keys, and the field-name row as
            // fields.
            var ranges = new IRange[]
            {
                marker,
                descriptions,
                fields,
                columns,
                row
            }.Concat(InsertData(cell, fields, columns, row)).ToList();

            // Transposing every range about the anchor cell swaps the offsets, so keys run across
            // and fields run down while cell references stay consistent.
            if (_tableData.MarkerData.QuotesDirection == QuotesDirection.Horizontal)
            {
                for (int i = 0; i < ranges.Count; i++)
                {
                    ranges[i] = ranges[i].Transpose(cell);
                }
            }

            return ranges;
        }

        private IRange InsertMarker(Point cell)
        {
            // The marker goes at the anchor cell itself, offset (0, 0), with its own marker
            // format.
            var markerRow = new Row(10)
                .WithPosition(cell)
                .WithFormat(_formatMaker.Marker);
            var formula = new GenericFormula("GvTableMarker");
            // The settings are serialized and the surrounding quotes are trimmed, because
            // StringValue adds its own quoting when the formula is written.
            formula.Add(StringValue.From(PropertyStore.Save(_tableData.MarkerData).Trim('"')));

            // A second argument is added only when the first symbol's start date is a cell
            // reference; with no symbols, or any other date kind, the marker carries the settings
            // alone.
            if (_tableData.Symbols
                    .FirstOrDefault()?.DateFrom is CellReferenceDate firstDate)
            {
                formula.Add(firstDate.DateValue);
            }

            markerRow.Add(new Cell(formula));

            return markerRow;
        }

        /// <summary>
        /// Yields one entry per symbol, per date from DateFrom to DateTo, per field. For example,
        /// symbol A with two dates and fields bid and ask gives four columns with ordinal 0, and
        /// the next symbol starts at ordinal 1.
        /// </summary>
        private IEnumerable<TableColumnData> GetTableColumns()
        {
            var ordinal = 0;
            foreach (var symbol in _tableData.Symbols)
            {
                var symbolOrdinal = ordinal++;
                var dates = new List<ICurveDate>();
                dates.AddRange(symbol.DateFrom.GetDatesTo(symbol.DateTo, _tableData.MarkerData.SkipWeekends));

                foreach (var date in dates)
                {
                    foreach (var field in symbol.Fields.Safe())
                    {
                        yield return new TableColumnData(
                            symbol.Symbol,
                            symbolOrdinal,
                            date,
                            symbol.CurveVersion,
                            symbol.Description,
                            symbol.DescriptionMetadataFields,
                            symbol.Types,
                            symbol.IncludeEmptyTenors,
                            symbol.ValuePrecision,
                            field);
                    }
                }
            }
        }

        private Row InsertDescriptions(Point point)
        {
            // The description row starts at offset (0, 1), directly above the first field name.
            var row = new Row(10)
                .WithPosition(point.Offset(0, 1))
                .WithFormat(_formatMaker.Descriptions);

            // AutoFit is switched on only when existing formatting need not be kept.
            if (!_tableData.MarkerData.KeepExistingFormatting)
            {
                row = row.WithFormat(_formatMaker.Descriptions);
                row.Format.AutoFit = true;
            }

            // Adds one GvTableHeaderFormula per column, so the description row is exactly as long
            // as the column list.
            foreach (var column in _columns)
            {
                var description = new StringParameter(column.Description);
                var formula = new GvTableHeaderFormula(
                    StringValue.From(column.Symbol),
                    PrimitiveValue.From(column.Ordinal),
                    column.OnDate,
                    column.CurveVersion,
                    description,
                    column.DescriptionMetadataFields,
                    column.Filter);
                row.Add(new Cell(formula));
            }

            return row;
        }

        private IEnumerable<IRange> InsertData(Point pos, Row keyField, Column keys, Row fields)
        {
            // Offset (2, 1) is the first data cell, below the field names and to the right of the
            // keys; each later column moves one step by (0, 1).
            pos = pos.Offset(2, 1);
            // keyField[0] is the single key-field-name cell built in RangesFor.
            var keyFieldReference = new CellReference(keyField[0], ReferenceType.RelativeRelative);

            for (int i = 0; i < _columns.Length; i++)
            {
                var column = new Column(10)
                        .WithPosition(pos);

                var definition = _columns[i];

                var symbol = StringValue.From(definition.Symbol);
                var tableDate = CurveDateUtils.ToTableDate(definition.OnDate);
                var curveVersion = StringValue.From(definition.CurveVersion);
                // When there is no filter, an empty value is passed so the argument position still
                // exists; otherwise the enum is passed as its integer value.
                WithValue filterValue = definition.Filter == null
                                    ? StringValue.NoValue
                                    : new PrimitiveValue<int>((int)definition.Filter.Value);
                var valuePrecision = definition.ValuePrecision;
                // The same index is used in both lists because InsertColumns adds field-name cells
                // in the same symbol, date and field order as _columns.
                var field = fields[i];
                var fieldRef = new CellReference(field, ReferenceType.RelativeRelative);

                // Emits one formula per key. The key, key-field and field references are all
                // relative-relative, so each cell points at its own key and field.
                foreach (Cell key in keys)
                {
                    var gvTableHeader = new GenericFormula("GvTableIndex");
                    gvTableHeader.Add(symbol);
                    gvTableHeader.Add(keyFieldReference);

                    var keyRef = new CellReference(key, ReferenceType.RelativeRelative);
                    gvTableHeader.Add(keyRef);
                    gvTableHeader.Add(fieldRef);

                    var tableValue = GvTableHeaderFormula.GenerateGvCurveDateFormula(tableDate, curveVersion);

                    gvTableHeader.Add(tableValue);
                    gvTableHeader.Add(filterValue);

                    // With ReturnNA, the lookup is wrapped so an empty-string result becomes
                    // "#N/A" and any other result passes through unchanged.
                    if (_tableData.MarkerData.BlanksStrategy == BlanksStrategy.ReturnNA)
                    {
                        var ifFormula = new GenericFormula("IF");
                        ifFormula.Add(new NotEqual(gvTableHeader, "\"\""));
                        ifFormula.Add(gvTableHeader);
                        ifFormula.Add(new PrimitiveValue<string>("#N/A"));
                        column.Add(new Cell(ifFormula));
                    }
                    else
                    {
                        column.Add(new Cell(gvTableHeader));
                    }


                    // Field cells hold quoted text, so the quotes are trimmed before the schema
                    // lookup. This formatting runs inside the key loop, so a table with no keys
                    // gets no type-based number format.
                    var schemaFieldName = field.Value.Trim('"');
                    if (definition.Types.TryGetValue(schemaFieldName, out var propertyType))
                    {
                        if (propertyType == typeof(Date?))
                        {
                            column.Format.NumberFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                        }
                        else if (propertyType == typeof(DateTime?))
                        {
                            // DateTime fields use the date format that CommonDateOptionsProvider
                            // gives for weekly aggregation.
                            var options = new DateOptions
                            {
                                SelectedPeriod = AggregationType.Weekly
                            };
                            string format = CommonDateOptionsProvider.DateFormat(options);
                            column.Format.NumberFormat = format;
                        }
                        else if (valuePrecision != null &&
                                 "value".Equals(schemaFieldName, StringComparison.OrdinalIgnoreCase) &&
                                 FloatingPointTypes.Contains(propertyType) &&
                                 ExcelFormatting.TryGetNumberFormatForDecimals(valuePrecision.Value,
                                     out var numberFormat))
                        {
                            // The format is reset to the default before the number format is set,
                            // so only the precision format applies to this column.
                            column.Format = RangeFormat.GetDefault();
                            column.Format.NumberFormat = numberFormat;
                        }
                    }
                }

                yield return column;


                pos = pos.Offset(0, 1);
            }
        }

        /// <summary>
        /// Lists both the nullable and non-nullable forms, because schema types can be either.
        /// </summary>
        private static IEnumerable<Type> FloatingPointTypes
        {
            get
            {
                yield return typeof(double?);
                yield return typeof(float?);
                yield return typeof(double);
                yield return typeof(float);
            }
        }

        /// <summary>
        /// Builds the field-name row at offset (1, 1). Symbols with null Fields add no cells here.
        /// </summary>
        private Row InsertColumns(Point cell)
        {
            var row = new Row(10)
                .WithPosition(cell.Offset(1, 1));

            foreach (var symbol in _tableData.Symbols)
            {
                if (symbol.Fields != null)
                {
                    var dates = new List<ICurveDate>();
                    // Expands dates with the same SkipWeekends setting as GetTableColumns, so the
                    // cell count matches the column list.
                    dates.AddRange(symbol.DateFrom.GetDatesTo(symbol.DateTo, _tableData.MarkerData.SkipWeekends));
                    foreach (var date in dates)
                    {
                        foreach (var field in symbol.Fields)
                        {
                            row.Add(Cell.From(field));
                        }
                    }
                }
            }

            row.Format.Bold = true;

            return row;
        }

        private Column InsertKeys(Point cell)
        {
            // Keys fill downward from offset (2, 0). With a null KeyType the column stays empty
            // and only the bold format is applied.
            var column = new Column(10)
                .WithPosition(cell.Offset(2, 0));

            var type = _tableData.KeyType;
            if (type is not null)
            {
                // GetConverter runs before GetFormat, so an unsupported key type throws
                // ArgumentException from the converter lookup.
                var converter = KeyCellConverter.GetConverter(type);
                var format = KeyFormats.GetFormat(type);

                foreach (var key in _tableData.Keys)
                {
                    column.Add(converter(key));
                }
                column.Format.NumberFormat = format;
            }

            column.Format.Bold = true;

            return column;
        }

        /// <summary>
        /// Maps each key type to an Excel number format. The patterns come from the current culture
        /// at the first use of this class and stay fixed after that.
        /// </summary>
        private static class KeyFormats
        {
            private static readonly string _dateFormat;
            private static readonly string _dateTimeFormat;
            private static Dictionary<Type, string> _formats;

            static KeyFormats()
            {
                var dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
                var shortDatePattern = dateTimeFormat.ShortDatePattern;
                // .NET uses "tt" for the AM/PM marker where Excel expects "AM/PM"; for example,
                // "h:mm tt" becomes "h:mm AM/PM".
                var shortTimePattern = dateTimeFormat.ShortTimePattern.Replace("tt", "AM/PM");
                _dateFormat = shortDatePattern;
                _dateTimeFormat = string.Format("{0} {1}", shortDatePattern, shortTimePattern);
                _formats = new Dictionary<Type, string>()
                {
                    { typeof(DateTime?),   _dateTimeFormat },
                    { typeof(Date?),       _dateFormat },
                    { typeof(string),      "General" },
                    { typeof(int?),        "Number" },
                    { typeof(uint?),       "Number" },
                    { typeof(short?),      "Number" },
                    { typeof(ushort?),     "Number" },
                    { typeof(double?),     "Number" },
                    { typeof(float?),      "Number" },
                    { typeof(long?),       "Number" },
                    { typeof(ulong?),      "Number" },
                    { typeof(bool?),       "General" }
                };
            }

            /// <summary>
            /// Types not listed in _formats, such as non-nullable ones, throw ArgumentException.
            /// </summary>
            public static string GetFormat(Type type)
            {
                if (_formats.TryGetValue(type, out var format))
                {
                    return format;
                }

                throw new ArgumentException($"Unknown key type {type}");
            }
        }

        private static class KeyCellConverter
        {
            /// <summary>
            /// Integral keys widen to long, ulong keys above long.MaxValue become double, and float
            /// keys widen to double, while null stays null.
            /// Each key must be null or a boxed value of the listed type, or the cast throws. Types
            /// not listed here throw ArgumentException.
            /// </summary>
            private readonly static Dictionary<Type, Func<object, Cell>> _converters = new Dictionary<Type, Func<object, Cell>>()
            {
                   { typeof(DateTime?), x => new Cell(new DateTimeValue(x as DateTime?)) },
                   { typeof(Date?), x =>
                      {
                         // Date keys are written through their AsDateTime value, so they become
                         // DateTime cells.
                         var date = x as Date?;
                         DateTime? dateTime = date?.AsDateTime;
                         return new Cell(new DateTimeValue(dateTime));
                      }
                   },
                   { typeof(string), x => Cell.From(x?.ToString()) },
                   { typeof(bool?), x => new Cell(new BoolValue((bool?)x)) },
                   { typeof(double?), x => new Cell(new DoubleValue((double?)x)) },
                   { typeof(float?), x =>
                     {
                        var f = (float?)x;
                        // Widening float to double keeps the value exactly; GetValueOrDefault is
                        // safe here because null has already been handled.
                        double? d = f is null ? null : (double)f.GetValueOrDefault();
                        return new Cell(new DoubleValue(d));
                     }
                   },
                   { typeof(long?), x => new Cell(new LongValue((long?)x)) },
                   { typeof(int?), x =>
                     {
                        var i = (int?)x;
                        long? l = i is null ? null : (long)i.GetValueOrDefault();
                        return new Cell(new LongValue(l));
                     }
                   },
                   { typeof(uint?), x =>
                     {
                        var ui = (uint?)x;
                        long? l = ui is null ? null : (long)ui.GetValueOrDefault();
                        return new Cell(new LongValue(l));
                     }
                   },
                   { typeof(short?), x =>
                     {
                        var s = (short?)x;
                        long? l = s is null ? null : (long)s.GetValueOrDefault();
                        return new Cell(new LongValue(l));
                     }
                  },
                   { typeof(ushort?), x =>
                    {
                        var us = (ushort?)x;
                        long? l = us is null ? null : (long)us.GetValueOrDefault();
                        return new Cell(new LongValue(l));
                    }
                  },
                   { typeof(ulong?), x =>
                    {
                        var ul = (ulong?)x;
                        if (ul is null || ul.GetValueOrDefault() <= long.MaxValue)
                        {
                            long? l = ul is null ? null : (long)ul.GetValueOrDefault();
                            return new Cell(new LongValue(l));
                        }
                        return new Cell(new DoubleValue((double)ul.GetValueOrDefault()));
                    }
                  },
            };

            public static Func<object, Cell> GetConverter(Type type)
            {
                if (!_converters.TryGetValue(type, out var converter))
                {
                    throw new ArgumentException($"Unknown key type {type}");
                }
                return converter;
            }
        }
    }
}
