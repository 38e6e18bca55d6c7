using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Exposes news article information.
    /// </summary>
    public interface FixedPageNewsArticle : WithSynchronizationStatus, FixedNewsPageSpec, IDisposable
    {
        /// <summary>
        /// Previous page within the fixed news page.
        /// </summary>
        string PrevPage { get; }

        /// <summary>
        /// Next page within the fixed news page.
        /// </summary>
        string NextPage { get; }

        /// <summary>
        /// News article headline.
        /// </summary>
        string Headline { get; }

        /// <summary>
        /// News article - actual story.
        /// </summary>
        string Story { get; }

        /// <summary>
        /// News article number. 
        /// </summary>
        string StoryNumber { get; }

        /// <summary>
        /// News article date & time when article has been posted.
        /// </summary>
        DateTime? Date { get; }
    }
}
