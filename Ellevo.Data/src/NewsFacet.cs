using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Ellevo.Data
{
    /// <summary>
    /// The facet implements the functionality to access group of news.
    /// </summary>
    public interface NewsArticles : WithSynchronizationStatus, IList<NewsHeader>, INotifyCollectionChanged, IDisposable
    {
        /// <summary>
        /// Fetch data that is on the disk but not in memory.
        /// This data could get generated from the server during connection
        /// initialization or if not, this is a good place to fetch it.
        /// Should be called who ever reads this text to ensure status is not pending.
        /// This is our could be called at periodic times by framework.
        /// For now, always assume the client is reading this object at the end,
        /// so all of the data in memory should also be on the disk. (for most sercives)
        /// </summary>
        void Fetch();

        /// <summary>
        /// False means there is more data on the disk that has not yet
        /// been paged in memory.
        /// </summary>
        bool HaveAllData { get; }
    }

    /// <summary>
    /// The facet implements the functionality to access news.
    /// </summary>
    public interface NewsFacet : MarketConnection
    {
        /// <summary>
        /// get muliple stories based on search criteria
        /// </summary>
        /// <param name="headerKeywords">null is none, empty list is not allowed</param>
        /// <param name="bodyKeywords">null is none, empty list is not allowed</param>
        /// <param name="categories">null is none, empty list is not allowed</param>
        /// <param name="dateRange">null is none, empty list is not allowed</param>
        NewsArticles GetNews(IEnumerable<string> sources, NewsKeywords headerKeywords = null, NewsKeywords bodyKeywords = null, IEnumerable<string> categories = null, NewsDateRange dateRange = null);

        /// <summary>
        /// Get news text article .
        /// </summary>
        NewsTextArticle GetNewsArticle(string storyNumber, string source, bool forceRefresh = false);

        /// <summary>
        /// Get news text article body.
        /// </summary>
        NewsTextArticleBody GetNewsArticleBody(string storyNumber, string source, bool forceRefresh = false);

        /// <summary>
        /// Get the fixed page image associated with the header
        /// </summary>
        FixedPageNewsArticle GetFixedPageNewsArticle(string source, string page);

        /// <summary>
        /// Get news fixed aritlces based on page, date and number of articles per page
        /// </summary>
        /// <param name="source">Source name, ex: 'FixedpageNews'</param>
        /// <param name="page">Page code, ex: 'TOP'</param>
        /// <param name="from">From date</param>
        /// <param name="to">To date</param>
        /// <param name="numOfArticles">Num of articles</param>
        FixedPageNewsArticles GetFixedPageNewsArticles(string source, string page, DateTime from, DateTime to, int? numOfArticles = null);

        /// <summary>
        /// Get the news sources
        /// </summary>
        NewsSources GetNewsSources();

        /// <summary>
        /// Get the Fixed page news tree which contains the Pages for all the Fixed Page sources
        /// </summary>
        FixedPageNewsTree GetFixedPageNewsTree();
    }

    /// <summary>
    /// This interface represents one (news) header object.
    /// </summary>
    public interface NewsHeader
    {
        /// <summary>
        /// Date when the news header was posted
        /// </summary>
        DateTime? Date { get; }

        /// <summary>
        /// Source of the news i.e. DJ, RTRS, etc.
        /// </summary>
        string Source { get; }

        /// <summary>
        /// News header
        /// </summary>
        string Headline { get; }

        /// <summary>
        /// Some news headers are in pages. So this is the pages for some of the news sources (FPN).
        /// </summary>
        string Page { get; }

        /// <summary>
        /// Time when the news header was posted (if present)
        /// </summary>
        DateTime? NewsTime { get; }

        /// <summary>
        /// Story Number
        /// </summary>
        string StoryNumber { get; }

        /// <summary>
        /// HRef returned by the data service.
        /// </summary>
        string RawHRef { get; }

        /// <summary>
        /// URL where the UI can fetch the detailed version of the news.
        /// This implies one service instance of this service per data source.
        /// From the UI, no further grouping for scopes is needed.
        /// In addition, data service could have several URLS, configurable
        /// at runtime. The pt is that UI is not to be aware of which one is used.
        /// If there are failovers, data service passes the one that is valid here.
        /// </summary>
        string HRef { get; }

        /// <summary>
        /// URL where the UI can fetch the detailed version of the news with credentials.
        /// This implies one service instance of this service per data source.
        /// From the UI, no further grouping for scopes is needed.
        /// In addition, data service could have several URLS, configurable
        /// at runtime. The pt is that UI is not to be aware of which one is used.
        /// If there are failovers, data service passes the one that is valid here.
        /// </summary>
        string HRefWithCredentials { get; }
        /// <summary>
        /// A listing of Categories
        /// </summary>
        string[] Categories { get; }

        /// <summary>
        /// Data source the news come from
        /// </summary>
        string DataSourceName { get; }

        /// <summary>
        /// Article Type
        /// </summary>
        ArticleTypeEnum ArticleType { get; }
    }

    /// <summary>
    /// Description for news item
    /// </summary>
    public interface NewsItemDescription
    {
        /// <summary>
        /// Description for the row
        /// </summary>
        string Description { get; }

    }

    /// <summary>
    /// The news source; Fixed Page
    /// </summary>
    public interface NewsSource : NewsItemDescription
    {
        /// <summary>
        /// Source identifier string; in this case the Fixed Page source
        /// </summary>
        string Source { get; }

        /// <summary>
        /// When absent equal to 0. 22: History Service; 17: Morningstar?
        /// </summary>
        int? DirectorySrc { get; }
    }

    /// <summary>
    /// The news source page info interface
    /// </summary>
    public interface NewsSourcePage : NewsItemDescription
    {
        /// <summary>
        /// The Fixed page number
        /// </summary>
        string Page { get; }
    }

    /// <summary>
    /// Alert or story header object and body
    /// </summary>
    public interface NewsTextArticle : NewsTextArticleBody, WithSynchronizationStatus
    {
        /// <summary>
        /// Date when the news header was posted
        /// </summary>
        DateTime? Date { get; }

        /// <summary>
        /// News header
        /// </summary>
        string Headline { get; }

        /// <summary>
        /// News categories
        /// </summary>
        string[] NewsCategories { get; }

        /// <summary>
        /// URL where the UI can fetch the detailed version of the news.
        /// This implies one service instance of this service per data source.
        /// From the UI, no further grouping for scopes is needed.
        /// In addition, data service could have several URLS, configurable
        /// at runtime. The pt is that UI is not to be aware of which one is used.
        /// If there are failovers, data service passes the one that is valid here.
        /// </summary>
        string HRef { get; }

        /// <summary>
        /// URL where the UI can fetch the detailed version of the news with credentials.
        /// This implies one service instance of this service per data source.
        /// From the UI, no further grouping for scopes is needed.
        /// In addition, data service could have several URLS, configurable
        /// at runtime. The pt is that UI is not to be aware of which one is used.
        /// If there are failovers, data service passes the one that is valid here.
        /// </summary>
        string HRefWithCredentials { get; }

        /// <summary>
        /// HRef returned by the data service.
        /// </summary>
        string RawHRef { get; }

        /// <summary>
        /// Article Type
        /// </summary>
        ArticleTypeEnum ArticleType { get; }
    }

    /// <summary>
    /// Alert or story body
    /// </summary>
    public interface NewsTextArticleBody : WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// Story Number
        /// </summary>
        string StoryNumber { get; }

        /// <summary>
        /// Data source the news come from
        /// </summary>
        string Source { get; }

        /// <summary>
        /// The news body describing the story. You need to escape/sanitize the html received to avoid xss. <para>http://owasp-csrfguard.googlecode.com/svn/trunk/JavaHtmlSanitizer/src/main/java/owasp/wasp/saniter/HtmlPolicyBuilder.java</para>
        /// </summary>
        string Story { get; }

        string DownloadingDescription { get; }
    }
}
