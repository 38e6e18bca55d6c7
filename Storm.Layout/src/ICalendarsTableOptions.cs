using System;
using Ellevo.Data;

namespace Storm.Layout
{
    /// <summary>
    /// The options of a calendars table (implemented by the add-in).
    /// </summary>
    public interface ICalendarsTableOptions
    {
        CalendarType SelectedType { get; set; }

        bool ShowDescriptions { get; set; }

        bool ShowRelative { get; set; }

        string StartDateCell { get; set; }

        DateTime? StartDate { get; set; }

        string EndDateCell { get; set; }

        DateTime? EndDate { get; set; }

        FieldsHeaderPlace FieldsHeaderPlace { get; set; }
    }
}
