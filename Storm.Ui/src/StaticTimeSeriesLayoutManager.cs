/*
 * Lays out a static time series on top of a base class that drives the layout. The overrides here
 * supply the reference mapper, the date list built from the date options, the date column
 * formatting, and a per-symbol data layout manager that carries a refresh timestamp. The anchor
 * cell is kept so that the number format of an already inserted first date can be read back when
 * existing formatting is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using Storm.DataSource;
using Point = Storm.Layout.Point;
using Storm.Layout;

namespace Storm.Ui;

public class StaticTimeSeriesLayoutManager : AbstractStaticTimeSeriesLayoutManager
{
    private readonly Range _cell;
    private readonly WithValue _refreshTimestamp;

    public StaticTimeSeriesLayoutManager(IHistoryOptions historyOptions, Range cell, DateTime? refreshTimestamp = null) :
        base(historyOptions)
    {
        _cell = cell;
        // A missing timestamp becomes an empty string value; a present one is stored as its tick
        // count in a long.
        _refreshTimestamp = refreshTimestamp == null
            ? StringValue.Empty
            : new PrimitiveValue<long>(refreshTimestamp.Value.Ticks);
    }

    protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();

    protected override void FormatDates(Point cell, Column datesRange)
    {
        var firstDateCell = GetFirstDateCell(cell);                 // original format of the first date
        datesRange.Format = FormatMaker.Dates;

        // The old date format is reused only on a re-insert that keeps formatting. A first
        // insertion, or one that discards formatting, gets the culture's date pattern.
        if (Preferences.KeepExistingFormatting && !Preferences.FirstTime)
        {
            datesRange.Format.NumberFormat = firstDateCell.NumberFormat;
        }
        else
        {
            datesRange.Format.NumberFormat = CultureSpecificFormatting.GetDateFormatPattern();
        }
    }

    protected override AbstractDataLayoutManager GetDataLayoutManager(
        List<DateTime> dates,
        Column datesRange,
        SymbolData symbol,
        MarketSymbol? metadata,
        TimeSeries timeSeries,
        OneDimensionalRange fieldsRange)
    {
        return new DataLayoutManager(
            HistoryOptions,
            datesRange,
            dates, symbol,
            metadata,
            timeSeries,
            fieldsRange,
            FormulaFilling.Formatted,
            _refreshTimestamp);
    }

    /// <summary>
    /// The indexes are 1-based and relative to the anchor cell. In column direction with fields
    /// shown and an empty line below the header, the first date is at row 4, column 1. In row
    /// direction the same settings give row 1, column 4. Without fields shown, the offset drops to
    /// 2.
    /// </summary>
    private Range GetFirstDateCell(Point cell)
    {
        var showFields = Preferences.ColumnDisplay != ColumnDisplay.Fields;
        var rowsDirection = Preferences.QuotesDirection != QuotesDirection.Columns;

        var dateIndex = 1;
        var dateRowIndex = showFields ? 3 : 2;
        if (Preferences.ShowEmptyLineBelowHeader && showFields)
            dateRowIndex++;

        if (rowsDirection)
        {
            dateRowIndex = 1;
            dateIndex = showFields ? 3 : 2;
            if (Preferences.ShowEmptyLineBelowHeader && showFields)
                dateIndex++;
        }

        return _cell.Cells[dateRowIndex, dateIndex];
    }

    protected override List<DateTime> GetDates() => HistoryDateMaker.For(DateOptions).GetDates().ToList();
}
