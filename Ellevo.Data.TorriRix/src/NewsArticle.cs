/*
 * Exposes a fully downloaded news article through views. The base receiver runs the query, retries
 * it and tracks its status. Each view reads the downloaded object and yields null, or Undefined
 * for the type, until a response has arrived.
 */
using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	internal class NewsArticle : NewsArticleReceiver<NewsArticlesSource.NewsArticleFullInternal>, ViewProducer<NewsTextArticle>
	{
		public NewsArticle(Func<IAsyncQueryResult<NewsArticlesSource.NewsArticleFullInternal>> queryMaker, string source, string storyNumber, Action onEmpty)
			: base(queryMaker, source, storyNumber, onEmpty)
		{
		}
		public NewsTextArticle GetView()
		{
			// Every call makes a new view that counts as a subscriber. Disposing the last view
			// disposes this article and fires its onEmpty callback.
			return new View(this);
		}


		#region	Nested Classes

		private class View: BaseView, NewsTextArticle
		{
			public View(NewsArticle parent)
				: base(parent)
			{
			}

			public DateTime? Date { get { return Parent.NewsObject?.Date; } }
			public string Story { get { return Parent.NewsObject?.Story; } }
			public string Headline { get { return Parent.NewsObject?.Headline; } }
			public string[] NewsCategories { get { return Parent.NewsObject?.NewsCategories; } }
			public string HRef { get { return Parent.NewsObject?.HRef; } }
			public string RawHRef { get { return Parent.NewsObject?.RawHRef; } }
			public string HRefWithCredentials { get { return Parent.NewsObject?.HRefWithCredentials; } }
			/// <summary>
			/// Without a downloaded object the null result falls back to ArticleTypeEnum.Undefined,
			/// so this property never returns null.
			/// </summary>
			public ArticleTypeEnum	ArticleType { get { return Parent.NewsObject?.ArticleType ?? ArticleTypeEnum.Undefined; } }
		}

		#endregion
	}
}
