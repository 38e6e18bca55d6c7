namespace Storm.Ui
{
    /// <summary>
    /// Settings of the option chain window.
    /// </summary>
    internal interface IOptionChainSettings
    {
        IOptionChainPreferences Preferences { get; }
    }
}
