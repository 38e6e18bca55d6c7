/*
 * Plain data holder for a news source's name, description and optional directory value.
 */
namespace Ellevo.Data.TorriRix
{
	internal class NewsSourceImp : NewsSource, NewsItemDescription
	{
		public string Source { get; set; }
		public string Description { get; set; }
		public int? DirectorySrc { get; set; }
	}
}
