namespace Ellevo.Data
{
    /// <summary>
    /// Column header style.
    /// </summary>
    public enum ColumnHeaderStyle
    {
        Left = 0,
        Right = 1,
        Center = 2,
        DateTime = 3
    }
}
