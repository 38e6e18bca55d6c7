using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides list of articles for a specified news source and page.
    /// </summary>
    public interface FixedPageNewsArticles : WithSynchronizationStatus, System.Collections.Specialized.INotifyCollectionChanged, IList<FixedPageNewsArticle>, IDisposable
    {
        /// <summary>
        /// News source. Historically was called "pub" in Docstar.
        /// </summary>
        string Source { get; }

        /// <summary>
        /// Used to find every ArticleByUid for the query
        /// One query for every Source and Page combo (each pub/page combo)
        /// A pagination value
        /// </summary>
        string Page { get; }

        /// <summary>
        /// Starting date.
        /// </summary>
        DateTime From { get; }

        /// <summary>
        /// Ending date, inclusive.
        /// </summary>
        DateTime To { get; }

        /// <summary>
        /// Number of days to load. Null if From and To are specified.
        /// </summary>
        int? Depth { get; }
    }
}
