using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Preferences of the generic table window.
    /// </summary>
    internal interface ITablePreferences : MutualPreferences
    {
        BlanksStrategy BlanksStrategy { get; set; }

        bool IncludeInRefresh { get; set; }

        bool SkipWeekends { get; set; }
    }
}
