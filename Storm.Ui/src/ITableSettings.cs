namespace Storm.Ui
{
    /// <summary>
    /// Settings of the generic table window.
    /// </summary>
    internal interface ITableSettings
    {
        ITablePreferences Preferences { get; }
    }
}
