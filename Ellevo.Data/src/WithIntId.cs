/*
 * Exposes a plain, non-nullable integer identifier for an item.
 */
namespace Ellevo.Data
{
  public interface WithIntId 
  {
    int Id { get; }
  }
}
