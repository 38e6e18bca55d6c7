using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// The fixed-page news articles of one synchronization context: one download per source and page, shared by its views.
	/// </summary>
	internal class NewsArticlesSourceLive : IDisposable
	{
		#region	Nested Classes

		private sealed class FixedPageArticle : NewsArticleReceiver<FixedPageNewsArticleData>, ViewProducer<FixedPageNewsArticle>
		{
			public FixedPageArticle(Func<IAsyncQueryResult<FixedPageNewsArticleData>> queryMaker, string source, string page, Action onEmpty)
				: base(queryMaker, source, null, onEmpty)
			{
				Page = page;
			}

			public string Page { get; }

			public FixedPageNewsArticle GetView()
			{
				return new View(this);
			}

			private sealed class View : BaseView, FixedPageNewsArticle
			{
				public View(FixedPageArticle parent)
					: base(parent)
				{
				}

				private FixedPageNewsArticleData Article { get { return Parent.NewsObject; } }

				public string Page { get { return ((FixedPageArticle)Parent).Page; } }
				public new string StoryNumber { get { return Article?.StoryNumber; } }
				public string PrevPage { get { return Article?.PrevPage; } }
				public string NextPage { get { return Article?.NextPage; } }
				public string Headline { get { return Article?.Headline; } }
				public string Story { get { return Article?.Story; } }
				public DateTime? Date { get { return Article?.Date; } }
			}
		}

		#endregion

		public NewsArticlesSourceLive(GvIpcMarketConnection connection, Action onEmpty)
		{
			_connection = connection;
			_onEmpty = onEmpty;
		}

		public FixedPageNewsArticle GetFixedPageNewsArticle(string source, string page)
		{
			lock (_lockObj)
			{
				if (_disposed)
					return null;

				var key = ValueTuple.Create(source, page);
				if (_articles.TryGetValue(key, out var existing))
					return existing.GetView();

				TraceExt.TraceVerbose("NewsSource", "Downloading fixed page news article, source: " + source + ", page: " + page);

				var article = new FixedPageArticle(() => GetFixedPageArticle(_connection.Connection, source, page),
													source,
													page,
													() => RemoveArticle_Locked(key));
				_articles[key] = article;
				return article.GetView();
			}
		}

		public void Dispose()
		{
			lock (_lockObj)
			{
				if (!_disposed)
					_articles.ClearAndDisposeAll();
				_disposed = true;
			}
		}

		#region	Private Methods

		private void RemoveArticle_Locked(ValueTuple<string, string> key)
		{
			lock (_lockObj)
			{
				if (_articles.Remove(key) && _articles.Count == 0)
					_onEmpty?.Invoke();
			}
		}

		private static IAsyncQueryResult<FixedPageNewsArticleData> GetFixedPageArticle(AsyncServerConnection connection, string source, string page)
		{
			return connection
				.GetNews()
				.Async
				.Where(row => row.Source == source && row.NewsPage == page && row.Depth == 1)
				.Select(row => new FixedPageNewsArticleData(source, page)
								{
									Headline = row.Headline,
									Story = row.Story,
									Date = row.StoryDateTimeUtc,
									PrevPage = row.NewsPrevPage,
									NextPage = row.NewsNextPage,
									StoryNumber = row.StoryNumber
								});
		}

		#endregion

		#region	Private Fields

		private readonly GvIpcMarketConnection _connection;
		private readonly Action _onEmpty;
		private readonly Dictionary<ValueTuple<string, string>, FixedPageArticle> _articles = new Dictionary<ValueTuple<string, string>, FixedPageArticle>();
		private readonly object _lockObj = new object();
		private bool _disposed;

		#endregion
	}
}
