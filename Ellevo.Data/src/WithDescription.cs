/*
 * Exposes a single description string for an item.
 */
namespace Ellevo.Data
{
  public interface WithDescription
  {
    string Description { get; }
  }
}
