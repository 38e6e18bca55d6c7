namespace Ellevo.Windows.Controls
{
    /// <summary>The half of the day of a 12-hour clock.</summary>
    public enum DayPeriod
    {
        AM,
        PM,
    }
}
