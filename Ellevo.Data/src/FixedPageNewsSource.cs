using QuadeRex.Functional;

namespace Ellevo.Data
{
    /// <summary>
    /// News source.
    /// </summary>
    public interface FixedPageNewsSource
    {
        /// <summary>
        /// News source. Historically was called "pub" in Docstar.
        /// </summary>
        string Source { get; }

        /// <summary>
        /// List of pages.
        /// </summary>
        IIndexedSet<NewsSourcePage> Pages { get; }
    }
}
