namespace Ellevo.Data
{
    /// <summary>
    /// Calendar type.
    /// </summary>
    public enum CalendarType
    {
        /// <summary>
        /// Holiday calendar
        /// </summary>
        Holiday = 0,

        /// <summary>
        /// Rollover calendar
        /// </summary>
        Rollover = 1,
    }
}
