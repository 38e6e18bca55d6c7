namespace Storm.Ui
{
    /// <summary>
    /// How a generic table picks its keys (tenors); saved with the table's marker.
    /// </summary>
    public enum TableKeySelectionStrategy
    {
        None
    }
}
