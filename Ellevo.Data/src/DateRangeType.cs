
namespace Ellevo.Data
{
    /// <summary>
    /// The type of the DateRange.  The Veldelia server interprets this value in combination with the start and end date, if specified.
    /// </summary>
    public enum DateRangeType
    {
        DateRange = 0,
        LastNDays = 1
    }
}
