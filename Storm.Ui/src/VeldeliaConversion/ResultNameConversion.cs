namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// Whether a converted name was found, or why not.
    /// </summary>
    public enum ResultNameConversion
    {
        Converted,
        NoExistsInMv,
        NoExistsInVeldelia
    }
}
