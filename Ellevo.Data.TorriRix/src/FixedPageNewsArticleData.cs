/*
 * Holds one news article tied to a source and page that are fixed at construction, while the
 * article fields stay settable; it reports a constant synchronized status with no error message.
 */
using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    internal class FixedPageNewsArticleData : LiveObjectBase, FixedPageNewsArticle
    {
        private string _source;
        private string _page;

        /// <summary>
        /// Source and page are stored as given, with no null check, and have no setters afterward.
        /// </summary>
        public FixedPageNewsArticleData(string source, string page)
        {
            this._source = source;
            this._page = page;
        }

        public string Headline { get; set; }

        public string Story { get; set; }

        /// <summary>
        /// Nullable, so an article can carry no date.
        /// </summary>
        public DateTime? Date { get; set; }

        public string PrevPage { get; set; }

        public string NextPage { get; set; }

        public string StoryNumber { get; set; }

        public string Page
        {
            get { return _page; }
        }

        public string Source
        {
            get { return _source; }
        }

        public SynchronizationStatus Status
        {
            get { return SynchronizationStatus.Synchronized; }
        }

        public string ErrorMessage
        {
            get { return null; }
        }

        public void Dispose()
        {
        }
    }
}
