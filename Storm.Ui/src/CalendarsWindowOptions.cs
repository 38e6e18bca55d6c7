/*
 * Holds the settings for the calendars window: which calendar type is selected, display toggles,
 * the start and end bounds each given as both a cell string and a nullable date, and default
 * row-alternation values.
 */
using System;
using System.Windows.Media;
using Ellevo.Data;
using Ellevo.Windows.Controls;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class CalendarsWindowOptions : ICalendarsTableOptions
    {
        public const int DefaultAlternationCount = 2;
        public static readonly Color DefaultAlternatingRowBackgroundColor = ColorPalette.Colors[0, 2];

        public CalendarType SelectedType { get; set; }
        public bool ShowDescriptions { get; set; }
        public bool ShowRelative { get; set; }
        public string StartDateCell { get; set; }
        public DateTime? StartDate { get; set; }
        public string EndDateCell { get; set; }
        public DateTime? EndDate { get; set; }
        public FieldsHeaderPlace FieldsHeaderPlace { get; set; }
    }
}
