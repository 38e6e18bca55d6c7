/*
 * Builds the source list for live news. Each "source:page" entry gets its own per-page live
 * source. All other entries are pooled into a single multiple-source live source, which is added
 * last. The base class serves views from this list and combines several of them through
 * NewsArticlesMultipleSourceViewLive.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    internal class NewsHeaderLiveCollection: BaseNewsHeaderCollection
    {
        public NewsHeaderLiveCollection(GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter, IEnumerable<string> sources, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, Action onEmptyAction)
            :base(onEmptyAction)
        {
            var sourcesArray = NewsHelper.MakeSourcesArray(sources);
            var sourcesWithoutPageInformation = new List<string>();
            foreach (var src in sourcesArray)
            {
                // Is source a compound source/page string?
                var fld = src.Split(':');
                // For example, "A:7" splits into ["A","7"] and gets a per-page source. Entries
                // such as "A", "A:" or "A:7:x" do not split into two non-empty fields, so they go
                // to the pooled list instead.
                if (fld != null && fld.Length == 2 && !string.IsNullOrEmpty(fld[0]) && !string.IsNullOrEmpty(fld[1]))
                    Sources.Add(new NewsHeaderSourceAndPageLive(connection, urlFormatter, fld[0], fld[1], headerKeywords, bodyKeywords, categories));
                else
                    sourcesWithoutPageInformation.Add(src);
            }
            // The pooled source is added only when at least one plain entry exists, so the list
            // may hold only per-page sources.
            if (sourcesWithoutPageInformation.Count > 0)
                Sources.Add(new NewsHeaderMultipleSourceLive(connection, urlFormatter, sourcesWithoutPageInformation, headerKeywords, bodyKeywords, categories));
        }

        /// <summary>Makes a multiple source view for live news agency</summary>
        protected override NewsArticles MakeMultipleSourceView(IEnumerable<NewsArticlesEx> sources, Action onViewDisposed)
        {
            return new NewsArticlesMultipleSourceViewLive(sources, onViewDisposed);
        }
    }
}
