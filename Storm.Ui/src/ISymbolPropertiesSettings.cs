namespace Storm.Ui
{
    /// <summary>
    /// Settings of the symbol properties window.
    /// </summary>
    internal interface ISymbolPropertiesSettings
    {
        ISymbolPropertiesPreferences Preferences { get; }
    }
}
