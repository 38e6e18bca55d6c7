/*
 * Same pattern as the full article, but for a query that carries only the story text. The base
 * class downloads the text, and each view's Story stays null until a response arrives.
 */
using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	internal class NewsArticleBody : NewsArticleReceiver<NewsArticlesSource.NewsArticleBodyInternal>, ViewProducer<NewsTextArticleBody>
	{
		public NewsArticleBody(Func<IAsyncQueryResult<NewsArticlesSource.NewsArticleBodyInternal>> queryMaker, string source, string storyNumber, Action onEmpty)
			: base(queryMaker, source, storyNumber, onEmpty)
		{
		}
		public NewsTextArticleBody GetView()
		{
			// Each view registers with the receiver, and the receiver lives until its last view is
			// disposed.
			return new View(this);
		}


		#region	Nested Classes

		private class View : BaseView, NewsTextArticleBody
		{
			public View(NewsArticleBody parent)
				: base(parent)
			{
			}

			public string Story { get { return Parent.NewsObject?.Story; } }
		}

		#endregion
	}
}
