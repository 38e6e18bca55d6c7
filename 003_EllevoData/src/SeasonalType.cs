namespace Ellevo.Data
{
    /// <summary>
    /// Types of seasonal studies
    /// </summary>
    public enum SeasonalType
    {
        Daily,
        Weekly,
        Monthly
    }
}
