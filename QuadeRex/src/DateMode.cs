namespace QuadeRex
{
    /// <summary>
    /// The period that a date stands for.
    /// </summary>
    public enum DateMode
    {
        Date,
        Daily,
        Weekly,
        Monthly,
        Quarterly,
        Yearly,
    }
}
