/*
 * Provides a one-call way to wrap a news facet in ConnectionMock.
 */
namespace Ellevo.Data.TorriRix.Tests
{
	public static class FixedNewsMockup
	{
		public static ConnectionMock WrapConnection(NewsFacet facet) => new ConnectionMock(facet);
	}
}
