namespace Ellevo.Data
{
    /// <summary>
    /// Provides news source and page.
    /// </summary>
    /// <remarks>Historically the names of these values were called <see cref="Source">pub</see> and <see cref="Page">slug</see>.</remarks>
    public interface FixedNewsPageSpec
    {
        /// <summary>
        /// News source. Historically was called "pub" in Docstar.
        /// </summary>
        string Source { get; }

        /// <summary>
        /// News page within the news source. Historically was called "slug" in Docstar.
        /// </summary>
        string Page { get; }
    }
}
