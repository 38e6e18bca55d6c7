/*
 * Maps a field name to the cell format used to display it. A fixed table of special names is
 * checked first; any other name is looked up in a map of field specs, and its value type picks the
 * format. Names found in neither give CellFormat.None.
 */
using QuadeRex.Collections;
using Ellevo.Data;
using System;
using System.Linq;

namespace Storm.Ui
{
    sealed class FieldFormatter
    {
        /// <summary>
        /// Keys the default field set by name; ToDictionary throws if two fields share a name.
        /// </summary>
        public static readonly FieldFormatter Default = new FieldFormatter(Ellevo.Data.TorriRix.DefaultFieldSet.SetFields.ToDictionary((field) => field.Name).ToReadOnlyMap());
        static readonly ReadOnlyMap<string, CellFormat> __special;
        readonly ReadOnlyMap<string, FieldSpec> _fields;

        static FieldFormatter()
        {
            // The comparer ignores case, so "ask date" matches "Ask Date".
            var special = new MapBuilder<string, CellFormat>(StringComparer.InvariantCultureIgnoreCase);
            special.Add("Ask Date", CellFormat.Date);
            special.Add("Ask Date Time Utc", CellFormat.Date);
            special.Add("Ask Time", CellFormat.Time);
            special.Add("Bid Date", CellFormat.Date);
            special.Add("Bid Date Time Utc", CellFormat.Date);
            special.Add("Bid Time", CellFormat.Time);
            special.Add("Contract Date", CellFormat.Date);
            special.Add("Imp Vol", CellFormat.Percentage);
            special.Add("Trade Date", CellFormat.Date);
            special.Add("Trade Date Time Utc", CellFormat.Date);
            special.Add("Trade Time", CellFormat.Time);
            __special = (ReadOnlyMap<string, CellFormat>)special;
        }

        public FieldFormatter(ReadOnlyMap<string, FieldSpec> fields)
        {
            _fields = fields;
        }

        public CellFormat GetFieldFormat(string field)
        {
            // Special names win over the spec's value type; for example, "Imp Vol" gives
            // Percentage even if its spec is Double.
            if (__special.TryGetValue(field, out CellFormat format))
                return format;
            if (!_fields.TryGetValue(field, out FieldSpec fs))
                return CellFormat.None;
            switch (fs.ValueType)
            {
            // Decimal and Double both give Number, and value types not listed here fall to None.
            case FieldValueType.Decimal:
                return CellFormat.Number;
            case FieldValueType.Double:
                return CellFormat.Number;
            case FieldValueType.Date:
                return CellFormat.Date;
            case FieldValueType.Time:
                return CellFormat.Time;
            case FieldValueType.DateTime:
                return CellFormat.DateTime;
            default:
                return CellFormat.None;
            }
        }
    }
}
