namespace Ellevo.Data
{
    /// <summary>
    /// Element style.
    /// </summary>
    public enum ElementStyle
    {
        Left = 0,
        Right = 1,
        Center = 2,
    }
}
