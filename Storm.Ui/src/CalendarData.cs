/*
 * Exposes calendar settings passed to the primary constructor as read-only properties, and copies
 * the same values into a CalendarMarkerData object built once at construction so they can be
 * saved.
 */
namespace Storm.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using Storm.Layout;

/// <summary>
/// This class holds the settings of the calendar marker.
/// </summary>
public class CalendarData(List<CalendarResult> calendarInfos, DateTime? start, string startDateCell, DateTime? end, string endDateCell, CalendarType calendarType, bool showDescriptions, bool showRelative, FieldsHeaderPlace fieldsPlace)
{
    public List<CalendarResult> CalendarInfos => calendarInfos;

    /// <summary>
    /// Gets the start date source.
    /// </summary>
    public DateSource StartDateSource { get; }

    /// <summary>
    /// Gets the end date source.
    /// </summary>
    public DateSource EndDateSource { get; }

    public DateTime? Start => start;

    public DateTime? End => end;

    public string StartDateCell => startDateCell;

    public string EndDateCell => endDateCell;

    public CalendarType CalendarType => calendarType;

    public bool ShowDescriptions => showDescriptions;

    public bool ShowRelative => showRelative;

    public FieldsHeaderPlace FieldsHeaderPlace => fieldsPlace;

    public bool ShowDeliveryStart => false;

    public bool ShowDeliveryEnd => false;

    /// <summary>
    /// Filled once when the object is created, from the constructor arguments rather than the
    /// properties. NumberOfSymbols is the number of results and NumberOfRows is the longest Days
    /// array among them; for example, Days lengths of 3 and 5 give 5 rows. An empty list gives 0
    /// rows, because Max throws on an empty sequence.
    /// </summary>
    public CalendarMarkerData MarkerData { get; } = new()
    {
        NumberOfSymbols = calendarInfos.Count,
        Start = start,
        StartDateCell = startDateCell,
        End = end,
        EndDateCell = endDateCell,
        Type = calendarType,
        ShowDescriptions = showDescriptions,
        ShowRelative = showRelative,
        NumberOfRows = calendarInfos.Count > 0 ? calendarInfos.Max(c => c.Days.Length) : 0,
        FieldsPlace = fieldsPlace,
    };
}
