using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Settings of the history window.
    /// </summary>
    internal interface IHistoricSettings
    {
        IPreferences Preferences { get; }

        IHistoryDateOptions DateOptions { get; }
    }
}
