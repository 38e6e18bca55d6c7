namespace Ellevo.Data
{
    /// <summary>
    /// Calendar day type.
    /// </summary>
    public enum CalendarDayType
    {
        /// <summary>
        /// Day that is non-working, but data exists for that date.
        /// </summary>
        QuotedDay = 0,

        /// <summary>
        /// Day that is a typical calendar holiday.
        /// </summary>
        Holiday = 1,

        /// <summary>
        /// Day that does not exist on a working calendar.
        /// </summary>
        NonWorking = 2,

        /// <summary>
        /// Day that begins a contract rollover date on a rollover calendar.
        /// </summary>
        Rollover = 3
    }
}
