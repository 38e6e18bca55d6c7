using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Settings of the calendars window.
    /// </summary>
    internal interface ICalendarsSettings
    {
        ICalendarsTableOptions Preferenes { get; }
    }
}
