/*
 * Reads and stores curve builder favorites as strings; each call yields a SynchronizedResult
 * wrapping a string.
 */
namespace Ellevo.Data.CurveBuilderLink
{
  public interface CurveBuilderFavoritesFacet : MarketConnection
  {
    Ellevo.Data.SynchronizedResult<System.String> GetCurveBuilderFavorites();
    Ellevo.Data.SynchronizedResult<System.String> SetCurveBuilderFavorites(System.String codesAsJson);
  }
}
