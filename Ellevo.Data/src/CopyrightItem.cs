namespace Ellevo.Data
{
    /// <summary>
    /// Describes an item that can have an IP attribution (such as artist, author, publisher).
    /// </summary>
    public interface CopyrightItem
    {
        /// <summary>
        /// Copyright note.
        /// </summary>
        string Copyright { get; }
    }
}
