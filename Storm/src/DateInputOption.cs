namespace Storm
{
    /// <summary>
    /// How the date argument of a history formula was given.
    /// </summary>
    public enum DateInputOption
    {
        None,
        Date,
        LastBar,
        NotToday,
        Error,
    }
}
