namespace Ellevo.Data
{
    /// <summary>
    /// News header.
    /// </summary>
    public interface FixedPageNewsHeader : FixedPageNewsTreeItem, NewsSourcePage
    {
        /// <summary>
        /// News source, historically was called "pub" in Docstar.
        /// </summary>
        string Source { get; }
    }
}
