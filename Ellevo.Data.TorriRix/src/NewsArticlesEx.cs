using System;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A view of the headers of one news source: says when all of them are in, and whom to tell when it is disposed.
    /// </summary>
    internal interface NewsArticlesEx : NewsArticles
    {
        bool HaveAllData { get; }
        void SetOnDisposedAction(Action newDisposedAction);
    }
}
