/*
 * Builds the spreadsheet ranges for a calendar block that starts at a given cell. RangesFor is the
 * entry point. It works out the field list once from the calendar settings, then places several
 * ranges: a marker row holding a formula with the serialised marker data, a row of calendar names,
 * the date columns, and, when headers go on the right, a row of field names. Holiday calendars get
 * one Date column per calendar, plus a Description column if enabled. Rollover calendars are lined
 * up on a shared, sorted key column built from day descriptions. Positions are offsets from the
 * starting cell, so the rows and columns line up with one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public class CalendarLayoutManager : LayoutManager
    {
        private readonly CalendarData _calendarData;
        private readonly FormatMaker _formatMaker;

        /// <summary>
        /// Describes one output column per calendar: the header text, how to turn a day into a
        /// cell, and an optional format applied to the whole column.
        /// </summary>
        private readonly struct CalendarFieldInfo
        {
            public readonly string Name;
            public readonly Func<CalendarDayInfo, Cell> CellProvider;
            public readonly RangeFormat? Format;

            public CalendarFieldInfo(string name, Func<CalendarDayInfo, Cell> cellProvider, RangeFormat? format = null)
            {
                Name = name;
                CellProvider = cellProvider;
                Format = format;
            }
        }

        public CalendarLayoutManager(
            Range cell,
            CalendarData calendarData)
        {
            _calendarData = calendarData;

            var preferences = new SimpleHistoryPreferences();
            _formatMaker = new FormatMaker(preferences);
        }

        public IEnumerable<IRange> RangesFor(Point cell)
        {
            // GetFieldInfos is a lazy iterator, so each enumeration below runs it again and
            // returns the same fields for the same settings.
            var fieldsPerCalendar = GetFieldInfos(_calendarData);
            var names = InsertNames(cell, fieldsPerCalendar);
            var calendarDates = _calendarData.CalendarType == CalendarType.Holiday
                ? CreateHolidayDates(cell)
                : CreateRolloverDates(cell, fieldsPerCalendar);
            // For rollover, the first yielded range is the key column, so its Height is the number
            // of distinct keys; with no ranges the count falls back to 0.
            var numberOfRows = _calendarData.CalendarType == CalendarType.Holiday
                ? _calendarData.MarkerData.NumberOfRows
                : calendarDates.FirstOrDefault()?.Height ?? 0;
            var marker = CreateMarker(cell, numberOfRows);
            IEnumerable<IRange> ranges = new[] { marker, names };
            ranges = ranges.Concat(calendarDates);
            if (_calendarData.FieldsHeaderPlace == FieldsHeaderPlace.Right)
            {
                var fieldNames = InsertFieldNames(cell, fieldsPerCalendar);
                ranges = ranges.Append(fieldNames);
            }
            // Materialising makes the lazy date iterators run once here, so callers get a fixed
            // list instead of rebuilding the columns on every enumeration.
            ranges = ranges.ToArray();
            return ranges;
        }

        private IRange CreateMarker(Point point, int count)
        {
            var info = _calendarData.MarkerData;
            // The row count is written into the marker info before serialising, so the JSON
            // carries it.
            info.NumberOfRows = count;
            var marker = new Row(capacity: 10)
            {
                Position = point,
                Format = _formatMaker.Marker,
            };
            var markerFormula = new GenericFormula(nameof(ExcelMacros.GvCalendarInfo));
            // Surrounding double quotes are trimmed from the serialised text before it is passed
            // as a string argument.
            var json = PropertyStore.Save(info)
                .Trim('"');
            markerFormula.Add(StringValue.From(json));
            // Start and end date cell references are added as extra formula arguments only when
            // set, so the argument list can have one, two or three entries.
            if (!(string.IsNullOrEmpty(info.StartDateCell)))
            {
                markerFormula.Add(Cell.From(PrimitiveValue.From(info.StartDateCell)));
            }
            if (!(string.IsNullOrEmpty(info.EndDateCell)))
            {
                markerFormula.Add(Cell.From(PrimitiveValue.From(info.EndDateCell)));
            }
            marker.Add(new Cell(markerFormula));
            return marker;
        }

        private IRange InsertNames(
            Point point,
            IEnumerable<CalendarFieldInfo> fieldsPerCalendar)
        {
            point = point.Offset(0, 1);
            var names = new Row(10)
            {
                Position = point,
                Format = _formatMaker.Descriptions,
            };
            names.Format.AutoFit = true;
            // Each calendar name is repeated once per field so names sit above that calendar's
            // columns; for example, calendars A and B with three fields give A, A, A, B, B, B.
            for (int i = 0; i < _calendarData.CalendarInfos.Count; i++)
            {
                var calendar = _calendarData.CalendarInfos[i];
                foreach (var _ in fieldsPerCalendar)
                {
                    var name = Cell.From(calendar.Name);
                    names.Add(name);
                }
            }
            return names;
        }

        private IRange InsertFieldNames(
            Point point,
            IEnumerable<CalendarFieldInfo> fields)
        {
            var fieldNamesPerCalendar = fields.Select(f => f.Name);
            // The first cell is "Absolute", then the field names repeat for each calendar; for
            // example, two calendars with Date and Relative give Absolute, Date, Relative, Date,
            // Relative.
            var leftText = _calendarData.CalendarInfos.SelectMany(_ => fieldNamesPerCalendar)
                .Prepend("Absolute")
                .Select(Cell.From);
            var rightNames = new Row(leftText)
            {
                Position = point.Offset(1, 0),
            };
            return rightNames;
        }

        private static IEnumerable<CalendarFieldInfo> GetFieldInfos(CalendarData data)
        {
            var format = RangeFormat.GetDefault();
            format.NumberFormat = CultureSpecificFormatting.GetDateFormatPattern();
            // Date is always the first field; the other fields depend on the calendar type and the
            // show flags.
            yield return new CalendarFieldInfo("Date", c => Cell.FromDate(c.Date));
            if (data.CalendarType == CalendarType.Holiday)
            {
                if (data.ShowDescriptions)
                {
                    yield return new CalendarFieldInfo("Description", c => Cell.From(c.Description));
                }
            }
            else if (data.CalendarType == CalendarType.Rollover)
            {
                if (data.ShowRelative)
                {
                    yield return new CalendarFieldInfo("Relative", c => Cell.From(c.Relative));
                }
                if (data.ShowDeliveryStart)
                {
                    format.NumberFormat = CultureSpecificFormatting.GetDateFormatPattern();
                    // Start and End Delivery share the same format instance.
                    yield return new CalendarFieldInfo("Start Delivery", c => Cell.FromDate(c.DeliveryStart), format);
                }
                if (data.ShowDeliveryEnd)
                {
                    format.NumberFormat = CultureSpecificFormatting.GetDateFormatPattern();
                    yield return new CalendarFieldInfo("End Delivery", c => Cell.FromDate(c.DeliveryEnd), format);
                }
            }
        }

        private IEnumerable<IRange> CreateRolloverDates(Point pos, IEnumerable<CalendarFieldInfo> fieldInfos)
        {
            // When field names sit on the right, their row takes the first offset step, so the
            // data starts one step further.
            pos = _calendarData.FieldsHeaderPlace == FieldsHeaderPlace.Right
                ? pos.Offset(2, 0)
                : pos.Offset(1, 0);
            // Tuples sort by Key and then by IsFake, so a real description "0" and a generated "0"
            // stay separate keys. The set merges equal keys from all calendars into one shared
            // list.
            var keys = new SortedSet<(string Key, bool IsFake)>();
            foreach (var calendar in _calendarData.CalendarInfos)
            {
                GetKeys(calendar)
                .Iter(t => keys.Add(t));
            }
            // This column lists the keys; generated keys show as empty cells.
            var column = new Column(keys.Select(k => k.IsFake ? Cell.Empty() : Cell.From(PrimitiveValue.From(k.Key))))
            {
                Position = pos,
            };
            yield return column;
            for (int i = 0; i < _calendarData.CalendarInfos.Count; i++)
            {
                var fakeId = 0;
                var calendar = _calendarData.CalendarInfos[i];
                // Keys are numbered in the same order as in GetKeys, so the generated keys match
                // the set. A description that appears twice in one calendar makes ToDictionary
                // throw.
                var holidaysPerDescription = calendar.Days.ToDictionary(
                    d =>
                    {
                        if (!string.IsNullOrWhiteSpace(d.Description))
                        {
                            return (d.Description, false);
                        }
                        return ((fakeId++).ToString(), true);
                    });
                using var fieldsEnumerator = fieldInfos.GetEnumerator();
                while (fieldsEnumerator.MoveNext())
                {
                    var fieldInfo = fieldsEnumerator.Current;
                    // pos carries over between calendars, so every calendar's field columns
                    // continue to the right of the key column.
                    pos = pos.Offset(0, 1);
                    var dates = new Column(keys.Count)
                    {
                        Position = pos,
                    };
                    foreach (var key in keys)
                    {
                        var hasHoliday = holidaysPerDescription.TryGetValue(key, out var holiday);
                        // Where a calendar has no day for a key, the cell is left empty, so all
                        // columns stay aligned row by row.
                        var cell = !hasHoliday ? Cell.Empty() : fieldInfo.CellProvider(holiday);
                        dates.Add(cell);
                    }
                    if (fieldInfo.Format != null)
                    {
                        dates.Format = fieldInfo.Format;
                    }
                    yield return dates;
                }
            }

            static IEnumerable<(string, bool)> GetKeys(CalendarResult calendar)
            {
                var fakeId = 0;
                foreach (var d in calendar.Days)
                {
                    if (!string.IsNullOrWhiteSpace(d.Description))
                    {
                        yield return (d.Description, false);
                    }
                    else
                    {
                        // Days without a description get keys "0", "1", … in order, so the n-th
                        // blank day of each calendar shares a row.
                        yield return ((fakeId++).ToString(), true);
                    }
                }
            }
        }

        private IEnumerable<IRange> CreateHolidayDates(Point pos)
        {
            // Holiday calendars have no key column, so the first date column starts one step over.
            pos = _calendarData.FieldsHeaderPlace == FieldsHeaderPlace.Right
                ? pos.Offset(2, 1)
                : pos.Offset(1, 1);
            foreach (var calendar in _calendarData.CalendarInfos)
            {
                if (calendar.Days.Length > 0)
                {
                    var column = new Column(calendar.Days.Select(d => Cell.FromDate(d.Date)))
                    {
                        Position = pos,
                    };
                    yield return column;
                    pos = pos.Offset(0, 1);
                    if (_calendarData.ShowDescriptions)
                    {
                        var descriptions = new Column(calendar.Days.Select(d => Cell.From(d.Description)))
                        {
                            Position = pos,
                        };
                        yield return descriptions;
                        pos = pos.Offset(0, 1);
                    }
                }
                else
                {
                    // An empty calendar still skips the columns it would have used, so later
                    // calendars stay under their names.
                    var offset = _calendarData.ShowDescriptions ? 2 : 1;
                    pos = pos.Offset(0, offset);
                }
            }
        }
    }
}
