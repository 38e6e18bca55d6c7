/*
 * Exposes a plain, non-nullable integer parent identifier for an item.
 */
namespace Ellevo.Data
{
  public interface WithIntParentId
  {
    int ParentId { get; }
  }
}
