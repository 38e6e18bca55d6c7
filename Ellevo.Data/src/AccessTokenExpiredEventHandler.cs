/*
 * Callback signature; handlers get a facet through which they can supply a new access token.
 */
namespace Ellevo.Data
{
	public delegate void AccessTokenExpiredEventHandler (RenewAccessTokenFacet renewAccessTokenFacet);
}
