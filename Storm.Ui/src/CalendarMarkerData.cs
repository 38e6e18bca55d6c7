/*
 * Holds the calendar marker settings as plain fields marked Saveable for persistence, and can
 * re-read the start and end dates from their cell references.
 */
namespace Storm.Ui;

using System;
using Ellevo.Data;
using Storm.Layout;

/// <summary>
/// This class just store primitives types, and it's used for the calendar marker to be saved.
/// </summary>
public class CalendarMarkerData
{
    [Saveable(SaveType.Normal)]
    public int NumberOfSymbols;

    [Saveable(SaveType.Normal)]
    public int NumberOfRows;

    [Saveable(SaveType.Normal)]
    public DateTime? Start;

    [Saveable(SaveType.Normal)]
    public DateTime? End;

    [Saveable(SaveType.Normal)]
    public string StartDateCell;

    [Saveable(SaveType.Normal)]
    public string EndDateCell;

    [Saveable(SaveType.Normal)]
    public CalendarType Type;

    [Saveable(SaveType.Normal)]
    public bool ShowDescriptions;

    [Saveable(SaveType.Normal)]
    public bool ShowRelative;

    [Saveable(SaveType.Normal)]
    public FieldsHeaderPlace FieldsPlace;

    /// <summary>
    /// Returns true when a conversion failed, not when it succeeded: the result flags an error if
    /// either non-empty cell reference fails to resolve or yields null. An empty or null reference
    /// leaves its date untouched.
    /// </summary>
    public static bool TryResolveDates(CalendarMarkerData markerData)
    {
        bool conversionError = false;
        if (!string.IsNullOrEmpty(markerData.StartDateCell))
        {
            (DateTime? Start, bool Success) = markerData.StartDateCell.GetDateFromRange();
            conversionError = conversionError || !Success || Start == null;
            // The read result is stored even when the read fails, so a failed lookup replaces the
            // earlier date.
            markerData.Start = Start;
        }

        if (!string.IsNullOrEmpty(markerData.EndDateCell))
        {
            (DateTime? End, bool Success) = markerData.EndDateCell.GetDateFromRange();
            conversionError = conversionError || !Success || End == null;
            markerData.End = End;
        }

        return conversionError;
    }
}
