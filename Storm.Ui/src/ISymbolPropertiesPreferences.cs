using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Preferences of the symbol properties window.
    /// </summary>
    internal interface ISymbolPropertiesPreferences
    {
        QuotesDirection QuotesDirection { get; set; }
    }
}
