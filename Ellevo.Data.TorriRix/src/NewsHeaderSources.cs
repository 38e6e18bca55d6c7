using System;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The headers of a news subscription (one or several sources); each call gives a new view of them.
    /// </summary>
    internal interface INewsHeaderSource : IDisposable
    {
        NewsArticles GetNewsArticles();
    }

    /// <summary>
    /// The headers of one news source, static or live.
    /// </summary>
    internal interface INewsArticleSource : IDisposable
    {
        NewsArticlesEx GetNewsArticles();
    }

    /// <summary>
    /// A live news source.
    /// </summary>
    internal interface INewsHeaderSourceEx : INewsArticleSource
    {
    }
}
