namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A single-source news view that a multiple-source view joins: says when all of its headers are in.
    /// </summary>
    internal interface NewsArticlesEx : NewsArticles
    {
        bool HaveAllData { get; }
    }
}
