using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Settings of the forward curve window.
    /// </summary>
    internal interface IForwardCurveSettings
    {
        IInsertQuoteOptions Preferences { get; }
    }
}
