/*
 * Caches news downloads per (story number, source) key in two dictionaries, one for full articles
 * and one for body-only articles, and hands out views onto them. Each cached receiver gets a
 * callback that removes its entry when its last view is disposed. When both dictionaries become
 * empty, the source's onEmpty callback runs at most once. Every dictionary access goes through
 * _lockObj, and after Dispose both getters return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
	internal class NewsArticlesSource : IDisposable
	{
		#region	Nested Classes

		internal class NewsArticleBodyInternal
		{
			public string Story { get; set; }
		}
		internal sealed class NewsArticleFullInternal: NewsArticleBodyInternal
		{
			public NewsArticleFullInternal(NewsUrlFormatter urlFormatter)
			{
				_urlFormatter = urlFormatter;
			}

			public DateTime? Date { get; set; }
			public string Headline { get; set; }
			public string[] NewsCategories { get; set; }
			/// <summary>
			/// The formatted URL is computed on first read and then cached. If the formatter
			/// returns null, it is recomputed on every read.
			/// </summary>
			public string HRef
			{
				get
				{
					if (_href == null)
						_href = _urlFormatter.FormatUrl(RawHRef);
					return _href;
				}
			}
			public string HRefWithCredentials
			{
				get
				{
					if (_hrefWithCredentials == null)
						_hrefWithCredentials = _urlFormatter.FormatUrlWithCredentials(RawHRef);
					return _hrefWithCredentials;
				}
			}
			public string RawHRef { get; set; }
			/// <summary>
			/// Derived from RawHRef on every read; it is not cached.
			/// </summary>
			public ArticleTypeEnum ArticleType { get { return NewsHelper.GetNewsArticleType(RawHRef); } }

			private	string	_href;
			private	string	_hrefWithCredentials;
			private readonly NewsUrlFormatter _urlFormatter;
		}


		#endregion

		public NewsArticlesSource(AsyncServerConnection connection, NewsUrlFormatter urlFormatter, Action onEmpty)
		{
			_connection = connection;
			_urlFormatter = urlFormatter;
			_onEmpty = onEmpty;
		}

		public int Count
		{
			get
			{
				return _articles.Count + _bodies.Count;
			}
		}

		public NewsTextArticleBody GetNewsArticleBody(string storyNumber, string source, bool forceRefresh = false)
		{
			lock (_lockObj)
			{
				if (_disposed)
					return null;

				// Keys are (storyNumber, source), in that order, for both dictionaries.
				var articleKey = ValueTuple.Create(storyNumber, source);

				NewsTextArticle existing;
				// A cached full article also serves a body request, since it carries the story
				// text. With forceRefresh the full-article cache is left untouched and only the
				// body entry is replaced.
				if (!forceRefresh && TryGetView_NonLocked<NewsArticle, NewsTextArticle>(_articles, articleKey, false, out existing))
					return existing;

				NewsTextArticleBody existingBody;
				if (TryGetView_NonLocked<NewsArticleBody, NewsTextArticleBody>(_bodies, articleKey, forceRefresh, out existingBody))
					return existingBody;

				TraceExt.TraceVerbose("NewsSource", "Downloading news article (body only), source: " + source + ", story num: " + storyNumber);

				// The receiver calls this factory once at construction and again for each
				// re-query.
				var	article = new NewsArticleBody(	() => GetNewsArticleBody(_connection, source, storyNumber),
													source,
													storyNumber,
													() => RemoveArticleBody_Locked(articleKey));
				_bodies[articleKey] = article;
				return article.GetView();
			}
		}
		public NewsTextArticle GetNewsArticle(string storyNumber, string source, bool forceRefresh = false)
		{
			lock (_lockObj)
			{
				if (_disposed)
					return null;

				var articleKey = ValueTuple.Create(storyNumber, source);

				NewsTextArticle existing;
				if (TryGetView_NonLocked<NewsArticle, NewsTextArticle>(_articles, articleKey, forceRefresh, out existing))
					return existing;

				TraceExt.TraceVerbose("NewsSource", "Downloading news article, source: " + source + ", story num: " + storyNumber);

				var	article = new NewsArticle(	() => GetFullNewsArticle(_connection, source, storyNumber, _urlFormatter),
													source,
													storyNumber,
													() => RemoveArticle_Locked(articleKey));
				_articles[articleKey] = article;
				return article.GetView();
			}
		}

		public void Dispose()
		{
			lock (_lockObj)
			{
				try
				{
					if (!_disposed)
					{
						(_articles)?.ClearAndDisposeAll();
						(_bodies)?.ClearAndDisposeAll();
					}
				}
				finally
				{
					_disposed = true;
				}
			}
		}


		#region	Private Methods

		/// <summary>
		/// _emptyCalled is set in finally and never reset. Items added and removed later therefore
		/// never fire the callback again, even if the first call threw.
		/// </summary>
		private void CheckOnEmpty_NonLocked()
		{
			if (Count == 0)
			{
				try
				{
					if (!_emptyCalled)
						_onEmpty();
				}
				finally
				{
					_emptyCalled = true;
				}
			}
		}
		private void RemoveArticle_Locked(ValueTuple<string, string> key)
		{
			lock (_lockObj)
			{
				if (_articles.Remove(key))
					CheckOnEmpty_NonLocked();
			}
		}
		private void RemoveArticleBody_Locked(ValueTuple<string, string> key)
		{
			lock (_lockObj)
			{
				if (_bodies.Remove(key))
					CheckOnEmpty_NonLocked();
			}
		}
		/// <summary>
		/// On a hit this returns a fresh view from the cached producer. With forceRefresh it
		/// instead removes and disposes the cached entry and reports a miss.
		/// </summary>
		private static bool TryGetView_NonLocked<T, V>(Dictionary<ValueTuple<string, string>, T> dictionary, ValueTuple<string, string> key, bool forceRefresh, out V article) where T : IDisposable, ViewProducer<V>
		{
			article = default(V);
			T viewMaker;
			if (dictionary.TryGetValue(key, out viewMaker))
			{
				if (forceRefresh)
				{
					dictionary.Remove(key);
					// The receiver is disposed directly, which clears its onEmpty. Views still
					// attached to it can then no longer remove the replacement entry stored under
					// the same key.
					viewMaker?.Dispose();
					return false;
				}

				article = viewMaker.GetView();
				return true;
			}

			return false;
		}

		#region	Queries

		private static IAsyncQueryResult<NewsArticleBodyInternal> GetNewsArticleBody(AsyncServerConnection connection, string source, string storyNumber)
		{
			// The filter matches both story number and source. If several rows match, the receiver
			// keeps only the first.
			return connection
				.GetNews()
				.Async
				.Where(row => row.StoryNumber == storyNumber && row.Source == source)
				.Select(row => new NewsArticleBodyInternal { Story  = row.Story });
		}
		private static IAsyncQueryResult<NewsArticleFullInternal> GetFullNewsArticle(AsyncServerConnection connection, string source, string storyNumber, NewsUrlFormatter urlFormatter)
		{
			return connection
				.GetNews()
				.Async
				.Where(row => row.StoryNumber == storyNumber && row.Source == source)
				.Select(row => new NewsArticleFullInternal(urlFormatter)
								{
									Date = row.StoryDateTimeUtc,
									Headline =  row.Headline,
									Story = row.Story,
									NewsCategories = row.NewsCategories,
									RawHRef = row.NewsHRef,
								});
		}

		#endregion

		#endregion


		#region	Private Fields

		private readonly AsyncServerConnection _connection;
		private readonly NewsUrlFormatter _urlFormatter;
		private readonly Dictionary<ValueTuple<string, string>, NewsArticle> _articles = new Dictionary<ValueTuple<string, string>, NewsArticle>();
		private readonly Dictionary<ValueTuple<string, string>, NewsArticleBody> _bodies = new Dictionary<ValueTuple<string, string>, NewsArticleBody>();
		private readonly Action _onEmpty;
		private readonly object	_lockObj = new object();
		private bool _disposed;
		private bool _emptyCalled;

		#endregion
	}
}
