namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// Why a converted name was not found.
    /// </summary>
    public enum ResultNameConversion
    {
        NoExistsInMv,
        NoExistsInVeldelia
    }
}
