/*
 * A disposable market connection that also accepts a new access token string.
 */
namespace Ellevo.Data
{
	public interface RenewAccessTokenFacet : MarketConnection, System.IDisposable
	{
		void RenewAccessToken(string accessToken);
	}
}
