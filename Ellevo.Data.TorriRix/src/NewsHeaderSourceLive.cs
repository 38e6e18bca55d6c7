using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Live news headers with no date range: the latest headers, and each new one as it comes.
	/// </summary>
	abstract class NewsHeaderSourceLive : NewsHeaderSourceLiveBase
	{
		private const int MaxNumOfHeadersInCollection = 3000;

		protected NewsHeaderSourceLive(NewsUrlFormatter formatter) :
			base(formatter)
		{
		}

		protected void Init(GvIpcMarketConnection connection, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, Expression<Func<KnownFields, bool>> selectCondition)
		{
			var query = QueryGenerators.AdviseNews(connection.Connection)
							.Where(selectCondition)
							.Where(row => row.Depth == MaxNumOfHeadersInCollection)
							.Max(MaxNumOfHeadersInCollection);

			if (categories != null && categories.Any())
				query = query.Where(NewsHelper.GetCategoriesCondition(categories.ToArray()));

			if (headerKeywords != null && headerKeywords.Keywords.Any())
				query = query.Where(NewsHelper.GetHeaderKeywordsCondition(headerKeywords.Keywords.ToArray(), headerKeywords.MatchAll));

			if (bodyKeywords != null && bodyKeywords.Keywords.Any())
				query = query.Where(NewsHelper.GetBodyKeywordsCondition(bodyKeywords.Keywords.ToArray(), bodyKeywords.MatchAll));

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

			_liveData.PropertyChanged += OnLiveDataPropertyChanged;
			_liveData.CollectionChanged += OnLiveDataCollectionChanged;

			Status = SynchronizationStatus.Loading;
		}
	}

	class NewsHeaderMultipleSourceLive : NewsHeaderSourceLive
	{
		public NewsHeaderMultipleSourceLive(GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter, IEnumerable<string> sources, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories) :
			base(urlFormatter)
		{
			Init(connection, headerKeywords, bodyKeywords, categories, NewsHelper.GetSourcesCondition(NewsHelper.MakeSourcesArray(sources)));
		}
	}

	class NewsHeaderSourceAndPageLive : NewsHeaderSourceLive
	{
		public NewsHeaderSourceAndPageLive(GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter, string source, string page, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories) :
			base(urlFormatter)
		{
			Init(connection, headerKeywords, bodyKeywords, categories, row => row.Source == source && row.NewsPage == page);
		}
	}
}
