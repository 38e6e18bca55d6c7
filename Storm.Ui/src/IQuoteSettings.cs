using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Settings of the quote window.
    /// </summary>
    internal interface IQuoteSettings
    {
        IInsertQuoteOptions Preferences { get; }
    }
}
