/*
 * Builds live, filtered queries for news headlines from the last N days and exposes them as header
 * sources. NewsHeadersLastNDaysLiveCollection splits the requested sources into "source:page"
 * pairs and plain sources. It creates one page-specific source per pair and one grouped source for
 * the rest. Both source kinds pass a selection expression to the shared Init, which adds date
 * range, size cap and optional category and keyword filters built by NewsHelper. Init then
 * projects each row into a NewsHeaderImp and hooks the live result's events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	abstract class NewsHeaderLastNDaysSourceLive : NewsHeaderSourceLiveBase
	{
		/// <summary>
		/// Caps the query in two ways: as the Depth the query asks for and as the Max applied to
		/// the result.
		/// </summary>
		private const int MaxNumOfHeadersInCollection = 3000;

		/// <summary>
		/// Upper bound for the look-back window, about twenty years in days (7300).
		/// </summary>
		private readonly int MaxDaysBack = 365 * 20;

		protected NewsHeaderLastNDaysSourceLive(NewsUrlFormatter formatter) :
			base(formatter)
		{
		}

		/// <summary>
		/// Each subclass constructor must call this, because it assigns _liveData; the base class's
		/// Dispose and its event handlers read _liveData without a null check.
		/// </summary>
		protected void Init(GvIpcMarketConnection connection, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, Expression<Func<KnownFields, bool>> selectCondition, int daysBack)
		{
			// The sign of daysBack is ignored and the magnitude clamped: -30 gives 30 and 10000
			// gives 7300. Math.Abs throws OverflowException for int.MinValue.
			int limitedInput = Math.Min(Math.Abs(daysBack), MaxDaysBack);
			var from = new Date(DateTime.Today.AddDays(-limitedInput));
			// The stop date is set ten years ahead of today.
			var to = new Date(DateTime.Today.AddYears(10));

			var query = QueryGenerators.AdviseNews(connection.Connection)
							.Where(selectCondition)
							.Where(row => row.StartDateUtc == from)
							.Where(row => row.StopDateUtc == to)
							.Where(selectCondition)
							.Where(row => row.Depth == MaxNumOfHeadersInCollection)
							.Max(MaxNumOfHeadersInCollection);

			// An empty or null categories sequence adds no category filter at all, rather than a
			// filter that matches nothing.
			if (categories != null && categories.Any())
			{
				string[] categoriesArray = categories.ToArray();
				query = query.Where(NewsHelper.GetCategoriesCondition(categoriesArray));
			}

			if (headerKeywords != null)
			{
				string[] headerKeywordsArray = headerKeywords.Keywords.ToArray();
				// Keyword filters are added only when the list has at least one entry, because the
				// NewsHelper builders index element 0 unconditionally.
				if (headerKeywordsArray.Length > 0)
				{
					query = query.Where(NewsHelper.GetHeaderKeywordsCondition(headerKeywordsArray, headerKeywords.MatchAll));
				}
			}

			if (bodyKeywords != null)
			{
				string[] bodyKeywordsArray = bodyKeywords.Keywords.ToArray();
				if (bodyKeywordsArray.Length > 0)
				{
					query = query.Where(NewsHelper.GetBodyKeywordsCondition(bodyKeywordsArray, bodyKeywords.MatchAll));
				}
			}

			// Each projected row becomes a NewsHeaderImp sharing this source's URL formatter, so
			// its links are resolved against the same content address.
			_liveData = query.OrderBy(row => NextStoryId)
							.Select(row => new NewsHeaderImp(_urlFormatter)
							{
								Date = row.StoryDateTimeUtc,
								Source = row.Source,
								Headline = row.Headline,
								Page = row.NewsPage,

								ServerStoryDateInternal = row.ServerStoryDate,
								ServerStoryTimeInternal = row.ServerStoryTime,

								StoryNumber = row.StoryNumber,
								RawHRef = row.NewsHRef,

								Categories = row.NewsCategories,

								DataSourceName = row.DataSourceName,
							});

			// Handlers are attached only after _liveData is assigned, and the status is set to
			// Loading last; OnLiveDataPropertyChanged later moves it to Loaded or Error.
			_liveData.PropertyChanged += OnLiveDataPropertyChanged;
			_liveData.CollectionChanged += OnLiveDataCollectionChanged;

			Status = SynchronizationStatus.Loading;
		}
	}

	class NewsHeaderLastNDaysMultipleSourceLive : NewsHeaderLastNDaysSourceLive
	{
		public NewsHeaderLastNDaysMultipleSourceLive(GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter, IEnumerable<string> sources, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, int daysBack) :
			base(urlFormatter)
		{
			// With no sources given, the array is just "*", so the condition compares Source
			// against that single value.
			string[] sourcesAndHeaders = NewsHelper.MakeSourcesArray(sources);

			Init(connection, headerKeywords, bodyKeywords, categories, NewsHelper.GetSourcesCondition(sourcesAndHeaders), daysBack);
		}
	}

	class NewsHeaderLastNDaysSourceAndPageLive : NewsHeaderLastNDaysSourceLive
	{
		public NewsHeaderLastNDaysSourceAndPageLive(GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter, string source, string page, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, int daysBack) :
			base(urlFormatter)
		{
			// Matches rows by exact source and page together, unlike the grouped class, which ORs
			// over sources only.
			Expression<Func<KnownFields, bool>> selector = row =>
				row.Source == source &&
				row.NewsPage == page;

			Init(connection, headerKeywords, bodyKeywords, categories, selector, daysBack);
		}
	}

	class NewsHeadersLastNDaysLiveCollection : BaseNewsHeaderCollection
	{
		public NewsHeadersLastNDaysLiveCollection(GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter, IEnumerable<string> sources, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, int daysBack, Action onEmptyAction) :
			base(onEmptyAction)
		{
			// Example: ["A:P1", "B", "C:"] gives one page source for A/P1 and one grouped source
			// for "B" and "C:". "C:" has an empty page, and any entry with more than one colon
			// also goes to the group.
			string[] sourcesAndPages = NewsHelper.MakeSourcesArray(sources);
			var groupSources = new List<string>();
			foreach (string src in sourcesAndPages)
			{
				string[] pair = src.Split(':');
				if (pair != null && pair.Length == 2 && !string.IsNullOrEmpty(pair[0]) && !string.IsNullOrEmpty(pair[1]))
				{
					Sources.Add(new NewsHeaderLastNDaysSourceAndPageLive(connection, urlFormatter, pair[0], pair[1], headerKeywords, bodyKeywords, categories, daysBack));
					continue;
				}

				groupSources.Add(src);
			}

			// At most one grouped source is created, and none when every entry was a valid
			// source:page pair.
			if (groupSources.Count > 0)
			{
				Sources.Add(new NewsHeaderLastNDaysMultipleSourceLive(connection, urlFormatter, groupSources, headerKeywords, bodyKeywords, categories, daysBack));
			}
		}

		protected override NewsArticles MakeMultipleSourceView(IEnumerable<NewsArticlesEx> sources, Action onViewDisposed)
		{
			return new NewsArticlesMultipleSourceViewLive(sources, onViewDisposed);
		}
	}

	static class NewsHelper
	{
		/// <summary>
		/// Returns a fresh array, so later callers may index it without re-enumerating the input.
		/// </summary>
		public static string[] MakeSourcesArray(IEnumerable<string> sources)
		{
			if (sources == null || !sources.Any())
			{
				return new[] { "*" };
			}
			else
			{
				return sources.ToArray();
			}
		}

		/// <summary>
		/// Requires a non-empty array; ["a","b","c"] yields ((Source==a || Source==b) ||
		/// Source==c).
		/// </summary>
		public static Expression<Func<KnownFields, bool>> GetSourcesCondition(string[] sources)
		{
			string firstSource = sources[0];
			Expression<Func<KnownFields, bool>> predicate = row => row.Source == firstSource;

			for (int i = 1; i < sources.Length; i++)
			{
				// Copying into a loop-local variable makes each lambda capture its own value
				// instead of the shared loop index.
				string source = sources[i];
				predicate = PredicateUtils.Or(predicate, row => row.Source == source);
			}

			return predicate;
		}

		public static Expression<Func<KnownFields, bool>> GetCategoriesCondition(string[] categories)
		{
			string firstSource = categories[0];
			Expression<Func<KnownFields, bool>> predicate = row => row.QueryNewsCategory == firstSource;

			for (int i = 1; i < categories.Length; i++)
			{
				string category = categories[i];
				predicate = PredicateUtils.Or(predicate, row => row.QueryNewsCategory == category);
			}

			return predicate;
		}

		/// <summary>
		/// With matchAll every keyword must equal QueryNewsKeyword (joined by And), otherwise any
		/// one suffices (joined by Or). One operator is used for the whole chain.
		/// </summary>
		public static Expression<Func<KnownFields, bool>> GetHeaderKeywordsCondition(string[] keywords, bool matchAll)
		{
			string firstKeyword = keywords[0];
			Expression<Func<KnownFields, bool>> predicate = row => row.QueryNewsKeyword == firstKeyword;

			for (int i = 1; i < keywords.Length; i++)
			{
				string keyword = keywords[i];

				if (matchAll)
				{
					predicate = predicate.And(row => row.QueryNewsKeyword == keyword);
				}
				else
				{
					predicate = PredicateUtils.Or(predicate, row => row.QueryNewsKeyword == keyword);
				}
			}

			return predicate;
		}

		/// <summary>
		/// Same combining rule as the header keywords, but tested as substrings of the story body
		/// through Contains.
		/// </summary>
		public static Expression<Func<KnownFields, bool>> GetBodyKeywordsCondition(string[] keywords, bool matchAll)
		{
			string firstKeyword = keywords[0];
			Expression<Func<KnownFields, bool>> predicate = row => row.Story.Contains(firstKeyword);

			for (int i = 1; i < keywords.Length; i++)
			{
				string keyword = keywords[i];

				if (matchAll)
				{
					predicate = predicate.And(row => row.Story.Contains(keyword));
				}
				else
				{
					predicate = PredicateUtils.Or(predicate, row => row.Story.Contains(keyword));
				}
			}

			return predicate;
		}

		/// <summary>
		/// A null or empty link gives Undefined. Any ".pdf" substring in any letter case gives PDF.
		/// A link matching the host-and-path pattern below also gives PDF, and everything else is
		/// Text.
		/// </summary>
		public static ArticleTypeEnum GetNewsArticleType(string rawHRef)
		{
			if (string.IsNullOrEmpty(rawHRef))
			{
				return ArticleTypeEnum.Undefined;
			}
			if (QuadeRex.Text.StringExtensions.CaseInsensitiveContainsSubstring(rawHRef, ".pdf"))
			{
				return ArticleTypeEnum.PDF;
			}
			if (IsPlattsPdfArticle(rawHRef))
			{
				return ArticleTypeEnum.PDF;
			}
			return ArticleTypeEnum.Text;
		}

		/// <summary>
		/// True only when both markers are present and the file-path marker starts after the host
		/// marker, ignoring case.
		/// </summary>
		public static bool IsPlattsPdfArticle(string rawHRef)
		{
			int index1 = rawHRef.IndexOf(@"ws.platts.com", StringComparison.OrdinalIgnoreCase);
			if (index1 < 0)
			{
				return false;
			}

			int index2 = rawHRef.IndexOf(@"/getNWFile/", StringComparison.OrdinalIgnoreCase);
			if (index2 < 0)
			{
				return false;
			}

			return index2 > index1;
		}
	}
}
