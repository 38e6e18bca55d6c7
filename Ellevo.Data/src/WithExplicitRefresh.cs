/*
 * Lets callers trigger a refresh on demand through one method.
 */
namespace Ellevo.Data
{
  public interface WithExplicitRefresh
  {
    void ExplicitRefresh();
  }
}
