namespace Ellevo.Data;

public enum DataFillingFrequency
{
    /// <summary>
    /// Calendar with no Saturday or Sunday dates.
    /// </summary>
    Business,

    /// <summary>
    /// Calendar with no Sunday dates.
    /// </summary>
    SixDay,

    /// <summary>
    /// Calendar with Monday until Sunday dates.
    /// </summary>
    Daily,
}
