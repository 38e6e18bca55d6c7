using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Settings of the curve series window.
    /// </summary>
    internal interface ICurveSeriesSettings
    {
        ICurveSeriesPreferences Preferences { get; }
    }
}
