/*
 * Wraps another NewsFacet and answers fixed-page news requests for a few source names with fake
 * articles. Those articles are built in memory or from text fetched over HTTP. Calls for every
 * other source, and every other method, pass through to the wrapped facet. Source "test" yields
 * page-dependent scenarios: one article, many versions, an empty page, a long story, or 100
 * stories for other numbers. "chuck" and "rand" produce random single articles. The fake articles
 * start Loading and complete on their own timer, so callers see the same status transition as with
 * slow data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace Ellevo.Data.TorriRix.Tests
{
	/// <summary>
	/// Implements delegate pattern for MarketConnection offering list of *Fixed* (fixed page) news
	/// resembling Bloomberg's API for these endpoints.
	/// </summary>
	public sealed class ConnectionMock : Data.NewsFacet
	{

		/// <summary>
		/// Page 1 text describes what each test page shows, and the "Cont pN" lines that follow
		/// name pages 2 to 5.
		/// </summary>
		private const string __firstStoryWithoutLinks = "This is Page 1 test article.\n" +
			"Date will always be the one that you've specified. \n" +
			"Page 2 should display single article \n" +
			"Page 3 should display multiple articles \n" +
			"Page 4 should display empty article \n" +
			"Page 5 should display a long story article \n";
		private const string __firstStoryLinks = "Cont p2\n" +
			"Cont p3\n" +
			"Cont p4\n" +
			"Cont p5";
		private const string __firstStoryWithLinks = __firstStoryWithoutLinks + "\n" +
			__firstStoryLinks;

		private const string __singleArticleStory = "This is single article story.\n" +
			"Nom nom nom nom nom nom nom nom.\n" +
			"Nom nom nom nom nom nom nom nom.\n" +
			"Nom nom nom nom nom nom nom nom.\n";

		#region Definitions

		/// <summary>Address of the random-text service the mock reads; this machine unless a test sets it.</summary>
		public static string RandomTextAddress { get; set; } = "http://127.0.0.1/jokes/random";

		/// <summary>
		/// Reads the response body, strips quotes and braces, keeps the text after the first
		/// "value:" marker, unescapes it and appends a newline. For example, a body of
		/// {"id":"x","value":"Hi"} becomes id:x,value:Hi and then "Hi\n". An exception while
		/// getting or parsing the response returns defaultValue instead. The timeout is 5000 ms.
		/// </summary>
		string GetRandomChuckNorrisJoke(string defaultValue = "Some random text ...")
		{
			string JsonResponse = "";
			WebRequest request = WebRequest.Create(RandomTextAddress);
			request.Timeout = 5000;
			try
			{
				using (WebResponse response = request.GetResponse())
				{
					using (StreamReader sr = new StreamReader(response.GetResponseStream()))
					{

						string _raw = sr.ReadToEnd().Replace("\"", "").Replace("}", "").Replace("{", "");
						int valueloc = _raw.IndexOf(__locator) + __locator.Length;
						JsonResponse = Regex.Unescape(_raw.Substring(valueloc)) + "\n";
					}
				}
			}
			catch
			{
				JsonResponse = defaultValue;
			}

			return JsonResponse;
		}

		private const string __longStoryParagraph = @"Lorem ipsum dolor sit amet, consectetur adipiscing elit.
Vivamus eget suscipit purus. Sed non lacinia ipsum. Pellentesque tincidunt quam sed mi hendrerit, ac commodo urna mattis.
Quisque quis arcu sollicitudin, pellentesque quam et, mollis nisl. Mauris at efficitur arcu, sed hendrerit arcu.
Praesent auctor libero commodo velit aliquam, rutrum vulputate lorem fringilla.
Class aptent taciti sociosqu ad litora torquent per conubia nostra, per inceptos himenaeos.
Duis accumsan egestas finibus. Mauris cursus fermentum neque, in varius lacus tempor vel.
Curabitur tincidunt varius turpis. Donec varius a libero ac feugiat. Aliquam erat volutpat.
Phasellus id nibh at ante aliquet blandit. Maecenas imperdiet leo ac velit vulputate rutrum.";

		/// <summary>
		/// Five copies of the paragraph joined by blank lines, built once per mock instance.
		/// </summary>
		private readonly string __longStory = string.Join("\n\n", System.Linq.Enumerable.Repeat(__longStoryParagraph, 5));

		#endregion

		private readonly NewsFacet _original;
		public ConnectionMock(NewsFacet original)
		{
			_original = original;
		}

		public void Dispose()
		{
			// Disposing the mock also disposes the wrapped facet.
			_original.Dispose();
		}

		public bool IsDisposed => false;


		#region fixed page News endpoints stuff
		const string __locator = "value:";


		public FixedPageNewsArticle GetFixedPageNewsArticle(string source, string page)
		{
			// Source names match case-insensitively. For "chuck" the story is fetched
			// synchronously inside this call, so it can block for up to the request timeout.
			if (string.Equals(source, "chuck", StringComparison.OrdinalIgnoreCase))
			{
				return new ArticleNewsMock(
				source,
				  page,
				  DateTime.Today,
				   "Random Chuck Norris joke " + page,
				   GetRandomChuckNorrisJoke(),
					 "211", "212", "233");
			}
			if (string.Equals(source, "rand", StringComparison.OrdinalIgnoreCase))
			{
				var paragraph = $"Random text for {page}";
				// Seeding with the current millisecond and calling Next(10) gives 0 to 9
				// repetitions of the line, so the story can be empty.
				var rnd = new System.Random(System.DateTime.UtcNow.Millisecond);
				var story = string.Join("\n", System.Linq.Enumerable.Repeat(paragraph, rnd.Next(10)));
				return new ArticleNewsMock(
				 source,
				   page,
				   DateTime.Today,
				  "Random text " + page,
				  story,
				  page,
				  "5", "7");
			}
			// Any other source is passed to the wrapped facet.
			return _original.GetFixedPageNewsArticle(source, page);
		}


		public FixedPageNewsArticles GetFixedPageNewsArticles(string source, string page, DateTime from, DateTime to, int? numOfArticles = null)
		{
			if (string.Equals(source, "test", StringComparison.OrdinalIgnoreCase))
			{
				var articles = new ArticlesNewsMock(source, page, from);
				// Pages "1", "2", "3" and "5" have fixed scenarios, and page "4" returns an empty
				// collection. Any other numeric page gets 100 stories. A non-numeric page also
				// comes back empty.
				switch (page)
				{
					default:
						{
							var nne = 0;
							if (int.TryParse(page, out nne))
							{

								for (int iArt = 0; iArt < 100; ++iArt)
								{
									var story = $"Story story for {iArt}";
									// Every sixth story (iArt 5, 11, 17 ...) gets next and
									// previous links. For page 10 they read "Cont p11" and "Cont
									// p9".
									if ((iArt % 6) == 5)
									{
										story += $"\n Next Page: Cont p{nne + 1}";
										story += $"\n Prev Pae: Cont p{nne - 1}";
									}
									articles.Add(new ArticleNewsMock(source, page, from, "Headling for multi version story " + page, story, "6", "5", "7"));
								}
							}
							break;
						}

					case "1":
						{
							articles.Add(new ArticleNewsMock(source, page, from, $"Mock article for {from}" + " with links",
							 __firstStoryWithLinks, "1",
							  "-", "2"));
							break;
						}
					case "2":
						{
							articles.Add(new ArticleNewsMock(source, page, from, "Single article page", __singleArticleStory + "Begins p1",
							 "3",
							 "1", "3"));
							break;
						}
					case "3":
						{
							// Caps the count at 50: numOfArticles 8 gives 8 articles, 80 or none
							// gives 50, and a negative value gives none. Versions 0, 5, 10 ... end
							// with a link back to page 1.
							var count = numOfArticles.HasValue
								? Math.Min(numOfArticles.Value, 50)
								:
								50;
							for (var i = 0; i < count; ++i)
							{
								var story = $"This is story version {i}\n";
								if (i % 5 == 0)
									story += "Begins p1";
								articles.Add(new ArticleNewsMock(source, page, from, $"Article Version {i}", story, "3", "2", "-"));
							}
							break;
						}
					case "5":
						{
							articles.Add(new ArticleNewsMock(source, page, from, "Very long story", __longStory, "5", "4", "-"));
							break;
						}
					case "4":
						break;
				};

				return articles;
			}
			else if (string.Equals(source, "chuck", StringComparison.OrdinalIgnoreCase))
			{
				var articles = new ArticlesNewsMock(source, page, from);
				var nne = 0;
				// A non-numeric page gets a random number so the previous and next page values are
				// still numbers. The story ends with a "Cont p" link to the following page.
				if (!int.TryParse(page, out nne))
				{
					nne = new System.Random(System.DateTime.UtcNow.Millisecond).Next();
				}
				var nnePlusOne = nne + 1;
				var prevOne = nne - 1;

				var story = GetRandomChuckNorrisJoke("Some random text ...") + $"\n\nCont p{nnePlusOne}";
				articles.Add(new ArticleNewsMock(
					 source, page, from,
					 "Random article", story, "44",
					 prevOne.ToString(), nnePlusOne.ToString()));
				return articles;
			}

			// Sources other than "test" and "chuck", including "rand", are passed to the wrapped
			// facet for multi-article requests.
			return _original.GetFixedPageNewsArticles(source, page, from, to, numOfArticles);
		}

		public FixedPageNewsTree GetFixedPageNewsTree()
		{
			return _original.GetFixedPageNewsTree();
		}
		#endregion

		/// <summary>
		/// The remaining news calls are forwarded unchanged.
		/// </summary>
		public NewsArticles GetNews(System.Collections.Generic.IEnumerable<string> sources, NewsKeywords headerKeywords = null, NewsKeywords bodyKeywords = null, System.Collections.Generic.IEnumerable<string> categories = null, NewsDateRange dateRange = null)
		 => _original.GetNews(sources, headerKeywords, bodyKeywords, categories, dateRange);
		
		public NewsTextArticle GetNewsArticle(string storyNumber, string source, bool forceRefresh = false)
		=> _original.GetNewsArticle(storyNumber, source, forceRefresh);
		
		public NewsTextArticleBody GetNewsArticleBody(string storyNumber, string source, bool forceRefresh = false)
		 => _original.GetNewsArticleBody(storyNumber, source, forceRefresh);
		
		public NewsSources GetNewsSources()
		 => _original.GetNewsSources();
		
		/// <summary>
		/// Casts the wrapped facet to MarketConnection, so this throws if the wrapped object is not
		/// one.
		/// </summary>
		T MarketConnection.AsFacet<T>()
		=> ((MarketConnection)_original).AsFacet<T>();
	}

}
